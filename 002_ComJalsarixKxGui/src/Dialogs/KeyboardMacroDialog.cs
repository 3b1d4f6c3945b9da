/*
 * Runs a modal form that creates or edits one keyboard macro: a name, an optional Ctrl+Alt digit
 * hotkey, and an ordered list of key presses, key releases and delays. A static table of known
 * keys, filtered by a category combo box, fills the left list. Add appends press/release pairs or
 * a delay to the working sequence, which is shown in the right list and can be reordered, pruned
 * or cleared there. Each edit changes the shared _sequence first and then rebuilds the right list
 * and the button states from it. On OK the input is checked against the caller's macro table,
 * which is updated in place only when every check passes.
 */
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using KeyboardMacro = Com.Jalsarix.KxGui.Preferences.KeyboardMacro;

namespace Com.Jalsarix.KxGui.Dialogs
{
	class KeyboardMacroDialog : Form
	{
		/// <summary>
		/// Bit flags, so one key can belong to several categories and one selection can cover
		/// several at once; None matches nothing in GetKeys.
		/// </summary>
		[Flags]
		private enum KeyStyle
		{
			None = 0x000,
			Letter = 0x001,
			Number = 0x002,
			NonGraphic = 0x004,
			Modifier = 0x008,
			Symbol = 0x010,
			Direction = 0x020,
			Function = 0x040,
			KeyPad = 0x080,
			Special = 0x100,
			Japanese = 0x200,
			Korean = 0x400,
			Sun = 0x800
		};

		/// <summary>
		/// Pairs a category mask with the text shown in the key-category combo box, whose items are
		/// exactly Styles in order.
		/// </summary>
		private class KeyStyleSelection
		{
			/// <summary>
			/// Combines every category bit, so selecting it lists every key in the table; a new
			/// KeyStyle value must also be added here to appear under it.
			/// </summary>
			static private readonly KeyStyleSelection All = new KeyStyleSelection((KeyStyle)(KeyStyle.Letter | KeyStyle.Number | KeyStyle.NonGraphic | KeyStyle.Modifier | KeyStyle.Symbol | KeyStyle.Direction | KeyStyle.Function | KeyStyle.KeyPad | KeyStyle.Special | KeyStyle.Japanese | KeyStyle.Korean | KeyStyle.Sun), KxGuiResources.KeyboardMacroDialog_AllKeys);
			static private readonly KeyStyleSelection Letter = new KeyStyleSelection(KeyStyle.Letter, KxGuiResources.KeyboardMacroDialog_Letters);
			static private readonly KeyStyleSelection Number = new KeyStyleSelection(KeyStyle.Number, KxGuiResources.KeyboardMacroDialog_Numbers);
			static private readonly KeyStyleSelection NonGraphic = new KeyStyleSelection(KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_NonGraphicKeys);
			static private readonly KeyStyleSelection Modifier = new KeyStyleSelection(KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_ShiftModifiers);
			static private readonly KeyStyleSelection Symbol = new KeyStyleSelection(KeyStyle.Symbol, KxGuiResources.KeyboardMacroDialog_Symbols);
			static private readonly KeyStyleSelection Direction = new KeyStyleSelection(KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_DirectionKeys);
			static private readonly KeyStyleSelection Function = new KeyStyleSelection(KeyStyle.Function, KxGuiResources.KeyboardMacroDialog_F1F16);
			static private readonly KeyStyleSelection KeyPad = new KeyStyleSelection(KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeypadKeys);
			static private readonly KeyStyleSelection Special = new KeyStyleSelection(KeyStyle.Special, KxGuiResources.KeyboardMacroDialog_SpecialFunctions);
			static private readonly KeyStyleSelection Japanese = new KeyStyleSelection(KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapaneseKeys);
			static private readonly KeyStyleSelection Korean = new KeyStyleSelection(KeyStyle.Korean, KxGuiResources.KeyboardMacroDialog_KoreanKeys);
			static private readonly KeyStyleSelection Sun = new KeyStyleSelection(KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunKeys);

			/// <summary>
			/// Static initializers run in textual order, so this array must stay declared after the
			/// fields it lists or it would hold nulls. All comes first and the constructor selects
			/// index 0, so the dialog opens showing every key.
			/// </summary>
			public static KeyStyleSelection[] Styles = { All, Letter, Number, NonGraphic, Modifier, Symbol, Direction, Function, KeyPad, Special, Japanese, Korean, Sun };

			public KeyStyle Style { get; private set; }
			public String Name { get; private set; }

			private KeyStyleSelection(KeyStyle style, string name)
			{
				Style = style;
				Name = name;
			}

			public override string ToString()
			{
				return Name;
			}
		};

		/// <summary>
		/// A KeyEvent that also carries a display name and a category; it serves both as a row of
		/// the static key table and as an item of the macro sequence and both list boxes.
		/// </summary>
		private class KeyEventEx : KeyEvent
		{
			/// <summary>
			/// When true, ToString puts the Press or Release text before the name; table entries
			/// and delays leave it false, so they show the bare name.
			/// </summary>
			private readonly bool havePress;
			private readonly KeyStyle style;
			private readonly string name;

			/// <summary>
			/// Builds a table entry identified by a raw code rather than a Keys value; with isDelay
			/// true the code is the delay length, as in the 25, 100, 500 and 1000 ms entries.
			/// </summary>
			private KeyEventEx(bool isDelay, int code, KeyStyle style, string name)
				: base(isDelay, code, false)
			{
				this.style = style;
				this.name = name;
				havePress = false;
			}
			private KeyEventEx(Keys key, KeyStyle style, string name)
				: base(key, false)
			{
				this.style = style;
				this.name = name;
				havePress = false;
			}

			/// <summary>
			/// Wraps an event that came from a stored macro or from converted text; its name is
			/// looked up in keyList, and it gets no category, which only matters for table
			/// filtering.
			/// </summary>
			public KeyEventEx(KeyEvent evt)
				: base(evt)
			{
				havePress = !this.IsDelay;
				name = LookupName();
				style = KeyStyle.None;
			}
			/// <summary>
			/// Copies a table entry as a sequence item and keeps its name; a delay still shows
			/// without a Press/Release prefix.
			/// </summary>
			public KeyEventEx(KeyEventEx evt)
				: base(evt)
			{
				havePress = !this.IsDelay;
				name = evt.name;
				style = evt.style;
			}
			/// <summary>
			/// Makes one half of a press/release pair from a table entry, so the list shows, for
			/// example, Press A and then Release A.
			/// </summary>
			public KeyEventEx(KeyEventEx evt, bool press)
				: base(evt)
			{
				havePress = true;
				Press = press;
				name = evt.name;
				style = evt.style;
			}
			/// <summary>
			/// A Keys match is tried when Key is set; otherwise the raw Code must match and the
			/// delay flag must agree, which keeps the 25 ms delay apart from the non-delay entry
			/// with code 25. The first match in keyList order wins, so where a code is listed
			/// twice, as 12, 39 and 0 are, the later Japanese entry is never the result. With no
			/// match the name falls back to the Keys name, or to the Key text followed by the
			/// number.
			/// </summary>
			private string LookupName()
			{
				foreach (KeyEventEx e in keyList)
				{
					if ((Key != null && e.Key == Key) || ((Code != -1) && (e.Code == Code) && (e.IsDelay == IsDelay)))
						return e.name;
				}
				if (Key != null)
					return Key.ToString();
				else
					return KxGuiResources.KeyboardMacroDialog_Key + " " + Code;
			}

			/// <summary>
			/// Example: a press made from the table entry named F5 gives the Press text, a space,
			/// then F5.
			/// </summary>
			public override string ToString()
			{
				string text = "";
				if (havePress)
				{
					if (Press)
						text += KxGuiResources.KeyboardMacroDialog_Press;
					else
						text += KxGuiResources.KeyboardMacroDialog_Release;
					text += " ";
				}
				text += name;
				return text;
			}

			/// <summary>
			/// Keeps table order and includes an entry if any of its bits overlaps the mask, so
			/// Tab, marked NonGraphic and Direction, shows under both of those and under All.
			/// </summary>
			public static List<KeyEventEx> GetKeys(KeyStyle style)
			{
				List<KeyEventEx> list = new List<KeyEventEx>();
				foreach (KeyEventEx e in keyList)
				{
					if ((e.style & style) != 0)
						list.Add(e);
				}
				return list;
			}

			/// <summary>
			/// Defines which keys can be picked, with their names and categories; its order is the
			/// order of the left list and decides which entry LookupName returns for a shared code.
			/// </summary>
			private static KeyEventEx[] keyList = {
				new KeyEventEx(Keys.LControlKey, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_LeftCtrl),
				new KeyEventEx(Keys.RControlKey, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_RightCtrl),
				new KeyEventEx(Keys.LMenu, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_LeftAlt),
				new KeyEventEx(Keys.RMenu, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_RightAlt),
				new KeyEventEx(Keys.LShiftKey, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_LeftShift),
				new KeyEventEx(Keys.RShiftKey, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_RightShift),
				new KeyEventEx(Keys.Scroll, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_ScrollLock),
				new KeyEventEx(Keys.Capital, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_CapsLock),
				new KeyEventEx(Keys.NumLock, KeyStyle.Modifier, KxGuiResources.KeyboardMacroDialog_NumLock),
				new KeyEventEx(Keys.LWin, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_LeftWin),
				new KeyEventEx(Keys.RWin, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_RightWin),
				new KeyEventEx(Keys.Apps, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_MenuKey),
				new KeyEventEx(Keys.Snapshot, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_PrintScreen),
				new KeyEventEx(Keys.Pause, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_Pause),
				new KeyEventEx(Keys.Escape, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_Esc),
				new KeyEventEx(Keys.Return, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_Enter),
				new KeyEventEx(Keys.Delete, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_Delete),
				new KeyEventEx(Keys.Insert, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_Insert),
				new KeyEventEx(Keys.Space, KeyStyle.NonGraphic, KxGuiResources.KeyboardMacroDialog_SpaceBar),
				new KeyEventEx(Keys.Tab, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_Tab),
				new KeyEventEx(Keys.Back, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_Backspace),
				new KeyEventEx(Keys.Home, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_Home),
				new KeyEventEx(Keys.End, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_End),
				new KeyEventEx(Keys.Prior, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_PageUp),
				new KeyEventEx(Keys.Next, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_PageDown),
				new KeyEventEx(Keys.Right, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_RightArrow),
				new KeyEventEx(Keys.Left, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_LeftArrow),
				new KeyEventEx(Keys.Up, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_UpArrow),
				new KeyEventEx(Keys.Down, KeyStyle.NonGraphic | KeyStyle.Direction, KxGuiResources.KeyboardMacroDialog_DownArrow),
				new KeyEventEx(false, 101, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPadDecimal),
				new KeyEventEx(Keys.NumPad0, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "0"),
				new KeyEventEx(Keys.NumPad1, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "1"),
				new KeyEventEx(Keys.NumPad2, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "2"),
				new KeyEventEx(Keys.NumPad3, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "3"),
				new KeyEventEx(Keys.NumPad4, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "4"),
				new KeyEventEx(Keys.NumPad5, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "5"),
				new KeyEventEx(Keys.NumPad6, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "6"),
				new KeyEventEx(Keys.NumPad7, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "7"),
				new KeyEventEx(Keys.NumPad8, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "8"),
				new KeyEventEx(Keys.NumPad9, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "9"),
				new KeyEventEx(false, 98, KeyStyle.NonGraphic | KeyStyle.KeyPad,  KxGuiResources.KeyboardMacroDialog_KeyPad + " " + KxGuiResources.KeyboardMacroDialog_Enter),
				new KeyEventEx(false, 89, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "+"),
				new KeyEventEx(false, 99, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "-"),
				new KeyEventEx(false, 94, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "*"),
				new KeyEventEx(false, 90, KeyStyle.KeyPad, KxGuiResources.KeyboardMacroDialog_KeyPad + " " + "/"),
				new KeyEventEx(Keys.F1, KeyStyle.Function, "F1"),
				new KeyEventEx(Keys.F2, KeyStyle.Function, "F2"),
				new KeyEventEx(Keys.F3, KeyStyle.Function, "F3"),
				new KeyEventEx(Keys.F4, KeyStyle.Function, "F4"),
				new KeyEventEx(Keys.F5, KeyStyle.Function, "F5"),
				new KeyEventEx(Keys.F6, KeyStyle.Function, "F6"),
				new KeyEventEx(Keys.F7, KeyStyle.Function, "F7"),
				new KeyEventEx(Keys.F8, KeyStyle.Function, "F8"),
				new KeyEventEx(Keys.F9, KeyStyle.Function, "F9"),
				new KeyEventEx(Keys.F10, KeyStyle.Function, "F10"),
				new KeyEventEx(Keys.F11, KeyStyle.Function, "F11"),
				new KeyEventEx(Keys.F12, KeyStyle.Function, "F12"),
				new KeyEventEx(Keys.F13, KeyStyle.Function, "F13"),
				new KeyEventEx(Keys.F14, KeyStyle.Function, "F14"),
				new KeyEventEx(Keys.F15, KeyStyle.Function, "F15"),
				new KeyEventEx(Keys.F16, KeyStyle.Function, "F16"),
				new KeyEventEx(Keys.A, KeyStyle.Letter, "A"),
				new KeyEventEx(Keys.B, KeyStyle.Letter, "B"),
				new KeyEventEx(Keys.C, KeyStyle.Letter, "C"),
				new KeyEventEx(Keys.D, KeyStyle.Letter, "D"),
				new KeyEventEx(Keys.E, KeyStyle.Letter, "E"),
				new KeyEventEx(Keys.F, KeyStyle.Letter, "F"),
				new KeyEventEx(Keys.G, KeyStyle.Letter, "G"),
				new KeyEventEx(Keys.H, KeyStyle.Letter, "H"),
				new KeyEventEx(Keys.I, KeyStyle.Letter, "I"),
				new KeyEventEx(Keys.J, KeyStyle.Letter, "J"),
				new KeyEventEx(Keys.K, KeyStyle.Letter, "K"),
				new KeyEventEx(Keys.L, KeyStyle.Letter, "L"),
				new KeyEventEx(Keys.M, KeyStyle.Letter, "M"),
				new KeyEventEx(Keys.N, KeyStyle.Letter, "N"),
				new KeyEventEx(Keys.O, KeyStyle.Letter, "O"),
				new KeyEventEx(Keys.P, KeyStyle.Letter, "P"),
				new KeyEventEx(Keys.Q, KeyStyle.Letter, "Q"),
				new KeyEventEx(Keys.R, KeyStyle.Letter, "R"),
				new KeyEventEx(Keys.S, KeyStyle.Letter, "S"),
				new KeyEventEx(Keys.T, KeyStyle.Letter, "T"),
				new KeyEventEx(Keys.U, KeyStyle.Letter, "U"),
				new KeyEventEx(Keys.V, KeyStyle.Letter, "V"),
				new KeyEventEx(Keys.W, KeyStyle.Letter, "W"),
				new KeyEventEx(Keys.X, KeyStyle.Letter, "X"),
				new KeyEventEx(Keys.Y, KeyStyle.Letter, "Y"),
				new KeyEventEx(Keys.Z, KeyStyle.Letter, "Z"),
				new KeyEventEx(Keys.D1, KeyStyle.Number, "1"),
				new KeyEventEx(Keys.D2, KeyStyle.Number, "2"),
				new KeyEventEx(Keys.D3, KeyStyle.Number, "3"),
				new KeyEventEx(Keys.D4, KeyStyle.Number, "4"),
				new KeyEventEx(Keys.D5, KeyStyle.Number, "5"),
				new KeyEventEx(Keys.D6, KeyStyle.Number, "6"),
				new KeyEventEx(Keys.D7, KeyStyle.Number, "7"),
				new KeyEventEx(Keys.D8, KeyStyle.Number, "8"),
				new KeyEventEx(Keys.D9, KeyStyle.Number, "9"),
				new KeyEventEx(Keys.D0, KeyStyle.Number, "0"),
				new KeyEventEx(Keys.OemMinus, KeyStyle.Symbol, "- (" + KxGuiResources.KeyboardMacroDialog_Minus + ")"),
				new KeyEventEx(false, 12, KeyStyle.Symbol, "= (" + KxGuiResources.KeyboardMacroDialog_Equals + ")"),
				new KeyEventEx(Keys.OemOpenBrackets, KeyStyle.Symbol, "[ (" + KxGuiResources.KeyboardMacroDialog_LeftBracket + ")"),
				new KeyEventEx(Keys.OemCloseBrackets, KeyStyle.Symbol, "] (" + KxGuiResources.KeyboardMacroDialog_RightBracket + ")"),
				new KeyEventEx(false, 40, KeyStyle.Symbol, "\\ (" + KxGuiResources.KeyboardMacroDialog_BackSlash + ")"),
				new KeyEventEx(Keys.OemSemicolon, KeyStyle.Symbol, "; (" + KxGuiResources.KeyboardMacroDialog_Semicolon + ")"),
				new KeyEventEx(false, 39, KeyStyle.Symbol, "' (" + KxGuiResources.KeyboardMacroDialog_Apostrophe + ")"),
				new KeyEventEx(false, 0, KeyStyle.Symbol, "` (" + KxGuiResources.KeyboardMacroDialog_Grave + ")"),
				new KeyEventEx(Keys.Oemcomma, KeyStyle.Symbol, ", (" + KxGuiResources.KeyboardMacroDialog_Comma + ")"),
				new KeyEventEx(Keys.OemPeriod, KeyStyle.Symbol, ". (" + KxGuiResources.KeyboardMacroDialog_Period + ")"),
				new KeyEventEx(false, 52, KeyStyle.Symbol, "/ (" + KxGuiResources.KeyboardMacroDialog_Slash + ")"),
				new KeyEventEx(false, 42, KeyStyle.Symbol, "< (" + KxGuiResources.KeyboardMacroDialog_LessThanEuropeanKBs + ")"),
				new KeyEventEx(false, 110, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanKana),
				new KeyEventEx(false, 109, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanConvert),
				new KeyEventEx(false, 108, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanNoConvert),
				new KeyEventEx(false, 112, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanYen),
				new KeyEventEx(false, 12, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanCircumflex),
				new KeyEventEx(false, 25, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_Japan + " " + "@"),
				new KeyEventEx(false, 39, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_Japan + " " + ":"),
				new KeyEventEx(false, 0, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanKanji),
				new KeyEventEx(false, 114, KeyStyle.Japanese, KxGuiResources.KeyboardMacroDialog_JapanRo),
				new KeyEventEx(false, 116, KeyStyle.Korean, KxGuiResources.KeyboardMacroDialog_KoreaHanja),
				new KeyEventEx(false, 115, KeyStyle.Korean, KxGuiResources.KeyboardMacroDialog_KoreaHangul),
				new KeyEventEx(false, 117, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunStop),
				new KeyEventEx(false, 118, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunAgain),
				new KeyEventEx(false, 119, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunUndo),
				new KeyEventEx(false, 120, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunCut),
				new KeyEventEx(false, 121, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunCopy),
				new KeyEventEx(false, 122, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunPaste),
				new KeyEventEx(false, 123, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunFind),
				new KeyEventEx(false, 124, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunMute),
				new KeyEventEx(false, 125, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunVolumeUp),
				new KeyEventEx(false, 126, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunVolumeDown),
				new KeyEventEx(false, 127, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunProps),
				new KeyEventEx(false, 128, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunFront),
				new KeyEventEx(false, 129, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunHelp),
				new KeyEventEx(false, 130, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunCompose),
				new KeyEventEx(false, 131, KeyStyle.Sun, KxGuiResources.KeyboardMacroDialog_SunOpen),
				new KeyEventEx(true, 25, KeyStyle.Special, "25ms" + " " + KxGuiResources.KeyboardMacroDialog_Delay),
				new KeyEventEx(true, 100, KeyStyle.Special, "100ms" + " " + KxGuiResources.KeyboardMacroDialog_Delay),
				new KeyEventEx(true, 500, KeyStyle.Special, "500ms" + " " + KxGuiResources.KeyboardMacroDialog_Delay),
				new KeyEventEx(true, 1000, KeyStyle.Special, "1000ms" + " " + KxGuiResources.KeyboardMacroDialog_Delay)
			};
		}
		/// <summary>
		/// Item for the hotkey combo box; -1 means no hotkey, and 0 to 9 show the Ctrl+Alt text
		/// followed by that digit.
		/// </summary>
		private class HotkeyEntry
		{
			public int Hotkey { get; private set; }

			public HotkeyEntry(int hotkey)
			{
				Hotkey = hotkey;
			}

			public override string ToString()
			{
				return Hotkey < 0 ? KxGuiResources.KeyboardMacroDialog_NoHotkey
					: KxGuiResources.KeyboardMacroDialog_CtrlPlusAltPlus + Hotkey;
			}
		};

		/// <summary>
		/// macros is the caller's table keyed by macro name and is changed directly on OK. macro is
		/// null when adding, or the existing entry when editing, and is kept for identity
		/// comparisons.
		/// </summary>
		public KeyboardMacroDialog(KeyboardMacro macro, Hashtable macros)
		{
			double scaleFactor = this.GetScalingFactor();

			_macros = macros;
			_oldMacro = macro;
			// The working copy of the key events; every item put in it is a KeyEventEx, which the
			// casts in the handlers rely on.
			_sequence = new KeySequence();

			if (macro == null)
				Text = KxGuiResources.KeyboardMacroDialog_AddKeyboardMacro;
			else
			{
				Text = KxGuiResources.KeyboardMacroDialog_ModifyKeyboardMacro;
				// Wrapping each stored event gives it a display name and, for non-delays, a
				// Press/Release prefix.
				foreach (KeyEvent evt in macro.GetMacro().Keycodes)
				{
					_sequence.Add(new KeyEventEx(evt));
				}
			}

			StartPosition = FormStartPosition.CenterParent;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			SuspendLayout();

			// Own panel used for border and padding.
			TableLayoutPanel outerPanel = new TableLayoutPanel();
			outerPanel.AutoSize = true;
			outerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			outerPanel.Padding = new Padding(10, 10, 10, 10);
			outerPanel.Margin = new Padding(0);
			outerPanel.BorderStyle = BorderStyle.FixedSingle;
			outerPanel.Margin = new Padding(1);
			outerPanel.Dock = DockStyle.Fill;

			outerPanel.ColumnCount = 2;
			outerPanel.RowCount = 5;

			Label l = new Label();
			l.AutoSize = true;
			l.Text = KxGuiResources.KeyboardMacroDialog_KeyboardMacroName;
			l.Dock = DockStyle.Fill;
			l.Padding = new Padding(0, 3, 0, 3);
			outerPanel.Controls.Add(l, 0, 0);
			_nameBox = new TextBox();
			_nameBox.Text = (macro == null) ? "" : macro.Name;
			_nameBox.AutoSize = true;
			_nameBox.Dock = DockStyle.Fill;
			outerPanel.Controls.Add(_nameBox, 1, 0);
			l = new Label();
			l.AutoSize = true;
			l.Text = KxGuiResources.KeyboardMacroDialog_KeyboardMacroHotkey;
			l.Dock = DockStyle.Fill;
			l.Padding = new Padding(0, 3, 0, 3);
			outerPanel.Controls.Add(l, 0, 1);
			_hotkeyBox = new ComboBox();
			// The no-hotkey entry is always first, so index 0 is the fallback selection.
			_hotkeyBox.Items.Add(new HotkeyEntry(-1));
			// Offers only digits that no other macro already uses; the edited macro is skipped, so
			// its own hotkey stays in the list.
			for (int idx = 0; idx < 10; ++idx)
			{
				bool available = true;
				foreach (KeyboardMacro m in macros.Values)
				{
					if ((m.HotKey == idx) && (m != _oldMacro))
					{
						available = false;
						break;
					}
				}
				if (available)
					_hotkeyBox.Items.Add(new HotkeyEntry(idx));
			}
			_hotkeyBox.SelectedIndex = 0;
			// If the edited macro's hotkey is not among the items, the selection stays on no
			// hotkey.
			if (macro != null)
			{
				foreach (HotkeyEntry entry in _hotkeyBox.Items)
				{
					if (macro.HotKey == entry.Hotkey)
					{
						_hotkeyBox.SelectedItem = entry;
						break;
					}
				}
			}
			_hotkeyBox.AutoSize = true;
			_hotkeyBox.Dock = DockStyle.Fill;
			_hotkeyBox.DropDownStyle = ComboBoxStyle.DropDownList;
			outerPanel.Controls.Add(_hotkeyBox, 1, 1);
			l = new Label();
			l.AutoSize = true;
			l.Text = KxGuiResources.KeyboardMacroDialog_KeysToPress;
			l.Dock = DockStyle.Fill;
			l.Padding = new Padding(0, 3, 0, 3);
			outerPanel.Controls.Add(l, 0, 2);
			l = new Label();
			l.AutoSize = true;
			l.Text = KxGuiResources.KeyboardMacroDialog_MacroSequence;
			l.Dock = DockStyle.Fill;
			l.Padding = new Padding(0, 3, 0, 3);
			outerPanel.Controls.Add(l, 1, 2);

			_keyStyleBox = new ComboBox();
			foreach (KeyStyleSelection sel in KeyStyleSelection.Styles)
			{
				_keyStyleBox.Items.Add(sel);
			}
			_keyStyleBox.SelectedIndex = 0;
			_keyStyleBox.AutoSize = true;
			_keyStyleBox.DropDownStyle = ComboBoxStyle.DropDownList;
			_keyStyleBox.Dock = DockStyle.Fill;
			outerPanel.Controls.Add(_keyStyleBox, 0, 3);
			_keyStyleBox.SelectedIndexChanged += new EventHandler(this.KeyStyleSelectionChanged);
			Button b = new Button();
			b.Text = KxGuiResources.KeyboardMacroDialog_ConstructMacroFromText;
			b.AutoSize = true;
			b.Dock = DockStyle.Fill;
			outerPanel.Controls.Add(b, 1, 3);
			b.Click += new EventHandler(this.ConstructClicked);
			_allKeysBox = new ListBox();
			_allKeysBox.ScrollAlwaysVisible = false;
			_allKeysBox.SelectionMode = SelectionMode.One;
			// Sizes are multiplied by the factor from GetScalingFactor; for example, a factor of
			// 1.5 gives a list of 300 by 225.
			_allKeysBox.Size = new Size((int)(200 * scaleFactor), (int)(150 * scaleFactor));
			_allKeysBox.Dock = DockStyle.Fill;
			outerPanel.Controls.Add(_allKeysBox, 0, 4);
			_allKeysBox.SelectedIndexChanged += new EventHandler(this.AllKeysSelected);
			_associatedKeysBox = new ListBox();
			_associatedKeysBox.ScrollAlwaysVisible = false;
			_associatedKeysBox.SelectionMode = SelectionMode.One;
			_associatedKeysBox.Size = new Size((int)(200 * scaleFactor), (int)(150 * scaleFactor));
			_associatedKeysBox.Dock = DockStyle.Fill;
			outerPanel.Controls.Add(_associatedKeysBox, 1, 4);
			_associatedKeysBox.SelectedIndexChanged += new EventHandler(this.AssociatedKeysSelected);

			_btnAdd = new Button();
			_btnAdd.AutoSize = true;
			_btnAdd.Text = KxGuiResources.KeyboardMacroDialog_AddKey;
			_btnAdd.Anchor = AnchorStyles.Bottom;
			outerPanel.Controls.Add(_btnAdd, 0, 5);
			_btnAdd.Click += new EventHandler(this.AddClicked);

			FlowLayoutPanel flp = new FlowLayoutPanel();
			flp.AutoSize = true;
			flp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flp.Padding = new Padding(0);
			flp.Margin = new Padding(0);
			flp.FlowDirection = FlowDirection.LeftToRight;
			_btnRemove = new Button();
			_btnRemove.AutoSize = true;
			_btnRemove.Text = KxGuiResources.KeyboardMacroDialog_Remove;
			flp.Controls.Add(_btnRemove);
			_btnRemove.Click += new EventHandler(this.RemoveClicked);
			_btnUp = new Button();
			// The arrow buttons take the Remove button's height so the row lines up, with a scaled
			// fixed width.
			_btnUp.Size = new Size((int)(25 * scaleFactor), _btnRemove.Size.Height);
			_btnUp.Text = "^";
			flp.Controls.Add(_btnUp);
			_btnUp.Click += new EventHandler(this.UpClicked);
			_btnDown = new Button();
			_btnDown.Size = new Size((int)(25 * scaleFactor), _btnRemove.Size.Height);
			_btnDown.Text = "v";
			flp.Controls.Add(_btnDown);
			_btnDown.Click += new EventHandler(this.DownClicked);
			flp.Anchor = AnchorStyles.Bottom;
			
			outerPanel.Controls.Add(flp, 1, 5);

			// Ok/Cancel panel
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.AutoSize = true;
			panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			panel.Padding = new Padding(9, 5, 9, 9);
			panel.Margin = new Padding(0);
			panel.Dock = DockStyle.Fill;
			panel.SuspendLayout();
			Button okBtn = new Button();
			okBtn.Text = KxGuiResources.OK;
			okBtn.AutoSize = true;
			// The OK button has no DialogResult of its own; HandleOk sets it only after
			// validation, so a failed check keeps the dialog open.
			okBtn.Click += new EventHandler(this.OkClicked);
			Button cancelBtn = new Button();
			cancelBtn.AutoSize = true;
			cancelBtn.Text = KxGuiResources.Cancel;
			// Cancel closes the dialog without touching the caller's table.
			cancelBtn.DialogResult = DialogResult.Cancel;
			_btnClear = new Button();
			_btnClear.AutoSize = true;
			// Starts disabled; HandleAssociatedKeysCount enables it once the sequence has entries.
			_btnClear.Enabled = false;
			_btnClear.Text = KxGuiResources.Clear;
			_btnClear.Click += new EventHandler(this.ClearClicked);
			panel.Controls.Add(okBtn);
			panel.Controls.Add(cancelBtn);
			panel.Controls.Add(_btnClear);

			Control[] buttons = { okBtn, cancelBtn, _btnClear };
			UIUtils.equalizeControls(buttons);

			panel.ResumeLayout();

			TableLayoutPanel tlp = new TableLayoutPanel();
			tlp.AutoSize = true;
			tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			tlp.Margin = new Padding(0);
			tlp.ColumnCount = 1;
			tlp.RowCount = 2;
			tlp.SuspendLayout();
			tlp.Controls.Add(outerPanel, 0, 0);
			tlp.Controls.Add(panel, 0, 1);
			panel.Anchor = AnchorStyles.Right;
			tlp.ResumeLayout();
			Controls.Add(tlp);

			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Padding = new Padding(0);
			ShowInTaskbar = false;
			ResumeLayout(false);

			CancelButton = cancelBtn;
			AcceptButton = okBtn;

			// Sets the starting state in order. It fills the left list for All and disables Add,
			// since nothing is selected. It then shows the loaded sequence with no selection and
			// sets Remove, Up, Down and Clear from it.
			HandleKeyStyleSelection();
			HandleAllKeysSelection();
			HandleAssociatedKeysSelection();
			HandleAssociatedKeysUpdated(-1);
			HandleAssociatedKeysCount();
		}

		/// <summary>
		/// Each event handler below forwards to a Handle method; the constructor calls several of
		/// those methods directly to set the starting state.
		/// </summary>
		private void OkClicked(Object sender, EventArgs e)
		{
			HandleOk();
		}
		private void ConstructClicked(Object sender, EventArgs e)
		{
			HandleConstruct();
		}
		private void RemoveClicked(Object sender, EventArgs e)
		{
			HandleRemoveKey();
		}
		private void AddClicked(Object sender, EventArgs e)
		{
			HandleAddKey();
		}
		private void UpClicked(Object sender, EventArgs e)
		{
			HandleUp();
		}
		private void DownClicked(Object sender, EventArgs e)
		{
			HandleDown();
		}
		private void ClearClicked(Object sender, EventArgs e)
		{
			HandleClear();
		}
		private void AssociatedKeysSelected(Object sender, EventArgs e)
		{
			HandleAssociatedKeysSelection();
		}
		private void AllKeysSelected(Object sender, EventArgs e)
		{
			HandleAllKeysSelection();
		}
		private void KeyStyleSelectionChanged(Object sender, EventArgs e)
		{
			HandleKeyStyleSelection();
		}

		/// <summary>
		/// Refills the left list for the chosen category; clearing it drops any selection, so Add
		/// is re-evaluated.
		/// </summary>
		private void HandleKeyStyleSelection()
		{
			KeyStyleSelection sel = (KeyStyleSelection)_keyStyleBox.SelectedItem;
			_allKeysBox.Items.Clear();
			_allKeysBox.Items.AddRange(KeyEventEx.GetKeys(sel.Style).ToArray());
			HandleAllKeysSelection();
		}
		private void HandleAllKeysSelection()
		{
			// Add is usable only while a key in the left list is selected.
			_btnAdd.Enabled = _allKeysBox.SelectedItems.Count > 0;
		}
		/// <summary>
		/// Up needs an entry above the selection and Down one below it; with nothing selected
		/// SelectedIndex is -1, and Remove, Up and Down all stay disabled.
		/// </summary>
		private void HandleAssociatedKeysSelection()
		{
			_btnRemove.Enabled = _associatedKeysBox.SelectedItems.Count > 0;
			_btnUp.Enabled = _associatedKeysBox.SelectedIndex > 0;
			_btnDown.Enabled = _associatedKeysBox.SelectedIndex >= 0 && _associatedKeysBox.SelectedIndex < _associatedKeysBox.Items.Count - 1;
		}
		private void HandleAssociatedKeysCount()
		{
			_btnClear.Enabled = _associatedKeysBox.Items.Count > 0;
		}
		/// <summary>
		/// Rebuilds the right list from _sequence, which holds the real order; callers pass the
		/// index to select afterwards, or -1 for none.
		/// </summary>
		private void HandleAssociatedKeysUpdated(int selectIndex)
		{
			_associatedKeysBox.Items.Clear();
			_associatedKeysBox.Items.AddRange(_sequence.ToArray());
			if (selectIndex >= 0)
				_associatedKeysBox.SelectedIndex = selectIndex;
			else
				_associatedKeysBox.SelectedItem = null;
		}

		/// <summary>
		/// Appends to the end of the sequence: a delay becomes one entry, any other key a press
		/// followed by its release. The current selection index is read as the argument before the
		/// list is cleared, so the selected position is kept.
		/// </summary>
		private void HandleAddKey()
		{
			KeyEventEx e = (KeyEventEx)_allKeysBox.SelectedItem;
			if (e == null)
				return;
			if (e.IsDelay)
				_sequence.Add(new KeyEventEx(e));
			else
			{
				_sequence.Add(new KeyEventEx(e, true));
				_sequence.Add(new KeyEventEx(e, false));
			}
			HandleAssociatedKeysUpdated(_associatedKeysBox.SelectedIndex);
			HandleAssociatedKeysSelection();
			HandleAssociatedKeysCount();
		}
		/// <summary>
		/// Removes the selected entry together with its partner, so no unmatched press or release
		/// is left behind; delays are removed alone.
		/// </summary>
		private void HandleRemoveKey()
		{
			KeyEventEx e = (KeyEventEx)_associatedKeysBox.SelectedItem;
			if (e == null)
				return;
			if (!e.IsDelay)
			{
				if (e.Press)
				{
					// If we are removing a key press, then find the key release and remove it.
					for (int idx = _sequence.IndexOf(e) + 1; idx < _sequence.Count; ++idx)
					{
						KeyEvent ke = _sequence[idx];
						// The first later release with the same code is taken as the partner.
						// Example: in Press A, Press B, Release B, Release A, removing Press A
						// skips Release B and removes Release A, leaving Press B, Release B.
						if (!ke.Press && ke.Code == e.Code)
						{
							_sequence.Remove(ke);
							break;
						}
					}
				}
				else
				{
					// If we are removing a key release, then find the key press and remove it.
					for (int idx = _sequence.IndexOf(e) - 1; idx >= 0; --idx)
					{
						KeyEvent ke = _sequence[idx];
						// Searches backwards, so the nearest earlier press with the same code is
						// taken as the partner.
						if (ke.Press && ke.Code == e.Code)
						{
							_sequence.Remove(ke);
							break;
						}
					}
				}
			}
			// Remove is given the item itself, so positions shifted by removing the partner do not
			// matter; the selection is cleared afterwards.
			_sequence.Remove(e);
			HandleAssociatedKeysUpdated(-1);
			HandleAssociatedKeysSelection();
			HandleAssociatedKeysCount();
		}
		/// <summary>
		/// Moves the selected entry up one place. When it is a release directly below its own
		/// press, the pair moves as a unit: with X, Press A, Release A and Release A selected, the
		/// result is Press A, Release A, X, and the selection lands on Release A. A pair already at
		/// the top does not move. Otherwise the entry swaps with the one above, which can put a
		/// press or release away from its partner.
		/// </summary>
		private void HandleUp()
		{
			KeyEventEx e = (KeyEventEx)_associatedKeysBox.SelectedItem;
			int index = _associatedKeysBox.SelectedIndex;
			if (e == null || index < 1)
				return;

			KeyEventEx prev = (KeyEventEx)_sequence[index - 1];
			if (!e.IsDelay && !e.Press && (prev.Press && e.Code == prev.Code))
			{
				// We are a key release and the previous is our key press so we are swapping a key press/release pair.
				if (index < 2)
					return;
				KeyEventEx prev1 = (KeyEventEx)_sequence[index - 2];
				_sequence[index - 2] = prev;
				_sequence[index - 1] = e;
				_sequence[index] = prev1;
			}
			else
			{
				_sequence[index - 1] = e;
				_sequence[index] = prev;
			}
			// The selection follows the moved entry; the count is unchanged, so Clear needs no
			// update.
			HandleAssociatedKeysUpdated(index - 1);
			HandleAssociatedKeysSelection();
		}
		/// <summary>
		/// Mirror of HandleUp: with Press A, Release A, X and Press A selected, the result is X,
		/// Press A, Release A, with Press A still selected. The guard rejects the last entry, and a
		/// pair already at the bottom stays put.
		/// </summary>
		private void HandleDown()
		{
			KeyEventEx e = (KeyEventEx)_associatedKeysBox.SelectedItem;
			int index = _associatedKeysBox.SelectedIndex;
			if (e == null || index < 0 || index > _sequence.Count - 2)
				return;

			KeyEventEx next = (KeyEventEx)_sequence[index + 1];
			if (!e.IsDelay && e.Press && (!next.Press && e.Code == next.Code))
			{
				// We are a key press and the next is our key release so we are swapping a key press/release pair.
				if (index > _sequence.Count - 3)
					return;
				KeyEventEx next1 = (KeyEventEx)_sequence[index + 2];
				_sequence[index + 2] = next;
				_sequence[index + 1] = e;
				_sequence[index] = next1;
			}
			else
			{
				_sequence[index + 1] = e;
				_sequence[index] = next;
			}
			HandleAssociatedKeysUpdated(index + 1);
			HandleAssociatedKeysSelection();
		}
		/// <summary>
		/// Empties the sequence, then resets the right list, Remove, Up, Down and Clear from it.
		/// </summary>
		private void HandleClear()
		{
			_sequence.Clear();
			HandleAssociatedKeysUpdated(-1);
			HandleAssociatedKeysSelection();
			HandleAssociatedKeysCount();
		}

		/// <summary>
		/// Opens the text dialog modally. On OK a temporary core macro is given the entered text,
		/// and its Keycodes are wrapped and appended after any existing entries. Cancel leaves the
		/// sequence unchanged.
		/// </summary>
		private void HandleConstruct()
		{
			SendTextToTargetDialog dialog = new SendTextToTargetDialog(true);
			dialog.ShowDialog(this);
			if (dialog.DialogResult == DialogResult.OK)
			{
				RcCore.KeyboardMacro macro = new RcCore.KeyboardMacro("text");
				macro.Add(dialog.TargetText);
				foreach (KeyEvent evt in macro.Keycodes)
					_sequence.Add(new KeyEventEx(evt));

				HandleAssociatedKeysUpdated(_associatedKeysBox.SelectedIndex);
				HandleAssociatedKeysSelection();
				HandleAssociatedKeysCount();
			}
		}
		/// <summary>
		/// The checks run in order and stop at the first failure, each showing an error and leaving
		/// the dialog open. They reject a blank or whitespace-only name, a name over 80 characters,
		/// an empty sequence, a serialized sequence over 8192 characters, and a name or hotkey
		/// already used by another macro.
		/// </summary>
		private void HandleOk()
		{
			string name = _nameBox.Text;
			// A selection always exists here, since the drop-down list always holds the no-hotkey
			// item and the constructor selects an entry.
			int hotkey = ((HotkeyEntry)_hotkeyBox.SelectedItem).Hotkey;

			// Whitespace-only names are rejected, but an accepted name is stored as typed,
			// untrimmed, and the 80-character limit counts its spaces.
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(name.Trim()))
			{
				MsgBox.Show(this, KxGuiResources.KeyboardMacroDialog_MustHaveName, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			if (name.Length > 80)
			{
				MsgBox.Show(this, String.Format(KxGuiResources.KeyboardMacroDialog_ExceedsNameLength, 80), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (_sequence.Count == 0)
			{
				MsgBox.Show(this, KxGuiResources.KeyboardMacroDialog_MustHaveKeys, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// The limit applies to the serialized text form of the sequence, not to the number of
			// entries.
			if (KeyboardMacro.SequenceString(_sequence).Length > 8192)
			{
				MsgBox.Show(this, KxGuiResources.KeyboardMacroDialog_TooManyKeys, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// The name test uses string.Equals, so it is case-sensitive. The macro being edited is
			// skipped, so it may keep its own name and hotkey, and a hotkey of -1 never clashes.
			foreach ( String checkName in _macros.Keys )
			{
				KeyboardMacro check = (KeyboardMacro)_macros[checkName];
				if (checkName.Equals(name) && (check != _oldMacro))
				{
					MsgBox.Show(this, KxGuiResources.KeyboardMacroDialog_AlreadyExists, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				if ((hotkey >= 0) && (check.HotKey == hotkey) && (check != _oldMacro))
				{
					MsgBox.Show(this, KxGuiResources.KeyboardMacroDialog_HotkeyAlreadyExists, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			RcCore.KeyboardMacro macro = new RcCore.KeyboardMacro(name);
			macro.Add(_sequence);
			// Removing the old key first makes a rename replace the entry instead of leaving a
			// copy under the old name; when the name is unchanged, the next line stores the entry
			// again under the same key.
			if (_oldMacro != null)
				_macros.Remove(_oldMacro.Name);
			// Pairs the chosen hotkey with the core macro; the caller sees the change through the
			// shared Hashtable once the dialog returns OK.
			_macros[name] = new KeyboardMacro(hotkey, macro);
			this.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Null when adding; otherwise the entry being edited, compared by reference to exclude it
		/// from the duplicate checks.
		/// </summary>
		private KeyboardMacro   _oldMacro;
		private KeySequence     _sequence;
		private TextBox			_nameBox;
		private ComboBox		_hotkeyBox;
		private ComboBox		_keyStyleBox;
		private ListBox			_allKeysBox;
		private ListBox         _associatedKeysBox;
		private Button			_btnClear;
		private Button          _btnAdd;
		private Button          _btnRemove;
		private Button          _btnUp;
		private Button          _btnDown;
		/// <summary>
		/// The same table object the caller passed in; only HandleOk writes to it.
		/// </summary>
		private Hashtable		_macros;
	}
}
