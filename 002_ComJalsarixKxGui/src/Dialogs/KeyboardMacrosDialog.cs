/*
 * Lets the user list, add, modify, remove and run keyboard macros in a dialog that edits a cloned
 * copy of the manager's macro table rather than the table itself. The list box shows that copy's
 * keys in sorted order. Each button handler looks up the selected key in the copy, and add or
 * modify hand the whole copy to KeyboardMacroDialog, after which the list is rebuilt. Button
 * enablement follows the selection count. The copy is written back through the manager only when
 * the form closes.
 */
using System;
using System.Collections;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using System.Windows.Forms;
using System.Drawing;
using log4net;
using System.Collections.Generic;
using Com.Jalsarix.KxGui.Helpers;
using KeyboardMacro = Com.Jalsarix.KxGui.Preferences.KeyboardMacro;

namespace Com.Jalsarix.KxGui.Dialogs {
    class KeyboardMacrosDialog : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KeyboardMacrosDialog));

        private readonly KeyboardMacroManager _macroManager;
        /// <summary>
        /// Working copy of the manager's macros, keyed by the name shown in the list box.
        /// Hashtable.Clone is shallow, so adding or removing entries here leaves the manager's
        /// table untouched until WindowClosing persists this copy.
        /// </summary>
        private readonly Hashtable _macros;
        private readonly RcCore.RcCore _rcCore;
	
	    #region UI Controls
        private Button _modifyButton;
        private Button _removeButton;
        private Button _runButton;
        private ListBox _listBox;
        #endregion

        public KeyboardMacrosDialog(KeyboardMacroManager macroManager, RcCore.RcCore rcCore) 
		{
			// Factor used to scale the fixed pixel sizes below; with a factor of 1.5 the list box
			// becomes 375 by 225 pixels.
			double scale = Com.Jalsarix.KxGui.Helpers.Extensions.GetScalingFactor (this);

            _macroManager = macroManager;
            _macros = (Hashtable)macroManager.KeyboardMacros.Clone();
            _rcCore = rcCore;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            SuspendLayout();

            // Container
            FlowLayoutPanel container = new FlowLayoutPanel();
            container.AutoSize = true;
            container.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            container.Padding = new Padding(10, 10, 10, 10);
            container.Margin = new Padding(0);
            container.BorderStyle = BorderStyle.FixedSingle;
            container.Margin = new Padding(1);
            container.Dock = DockStyle.Fill;

            // List - initializes _listBox
            _listBox = new ListBox();
            _listBox.ScrollAlwaysVisible = false;
            _listBox.HorizontalScrollbar = true;
            // MultiExtended allows several keys to be selected with Shift and Ctrl, which
            // RemoveMacros uses to delete them in one step; modify and run still need exactly one
            // selection.
            _listBox.SelectionMode = SelectionMode.MultiExtended;
            _listBox.Size = new Size((int) (250 * scale), (int) (150 * scale));
            _listBox.SelectedValueChanged += new EventHandler(SelectionChanged);

            // Buttons
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttons.Padding = new Padding(10, 20, 0, 20);
            buttons.Margin = new Padding(1);
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.TopDown;

            Button add = new Button();
            add.AutoSize = true;
            add.Text = KxGuiResources.KeyboardMacrosDialog_Add;
            add.Click += new EventHandler(AddMacro);

            _modifyButton = new Button();
            _modifyButton.AutoSize = true;
            _modifyButton.Text = KxGuiResources.KeyboardMacrosDialog_Modify;
            _modifyButton.Click += new EventHandler(ModifyMacro);

            _removeButton = new Button();
            _removeButton.AutoSize = true;
            _removeButton.Text = KxGuiResources.KeyboardMacrosDialog_Remove;
            _removeButton.Click += new EventHandler(RemoveMacros);

            buttons.Controls.Add(add);
            buttons.Controls.Add(_modifyButton);
            buttons.Controls.Add(_removeButton);

            Control[] controls = { add, _modifyButton, _removeButton };
            UIUtils.equalizeControls(controls);

            // Finish up container
            buttons.ResumeLayout();
            container.Controls.Add(_listBox);
            container.Controls.Add(buttons);

            // Bottom (run, close)
            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.AutoSize = true;
            bottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottom.Padding = new Padding(9, 5, 9, 9);
            bottom.Margin = new Padding(0);
            bottom.Dock = DockStyle.Fill;
            bottom.SuspendLayout();

            _runButton = new Button();
            _runButton.Text = KxGuiResources.KeyboardMacrosDialog_RunMacro;
            _runButton.AutoSize = true;
            _runButton.Click += new EventHandler(RunMacro);

            Button close = new Button();
            close.AutoSize = true;
            close.Text = KxGuiResources.Close;
            // With DialogResult set, clicking Close ends the form when it is shown modally, which
            // raises Closing and so saves the macros.
            close.DialogResult = DialogResult.OK;

            bottom.Controls.Add(_runButton);
            bottom.Controls.Add(close);

            controls = new Control[] { _runButton, close };
            UIUtils.equalizeControls(controls);

            bottom.ResumeLayout();

            // Layout table
            TableLayoutPanel tl = new TableLayoutPanel();
            tl.AutoSize = true;
            tl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tl.Margin = new Padding(0);
            tl.ColumnCount = 1;
            tl.RowCount = 2;
            tl.SuspendLayout();
            tl.Controls.Add(container, 0, 0);
            tl.Controls.Add(bottom, 0, 1);
            bottom.Anchor = AnchorStyles.Bottom;
            tl.ResumeLayout();

            this.Controls.Add(tl);

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = KxGuiResources.KeyboardMacrosDialog_KeyboardMacros;
            this.Padding = new Padding(0);
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

            // Escape maps to the Close button too, so leaving with Escape also goes through
            // WindowClosing and saves.
            CancelButton = close;
            Closing += new System.ComponentModel.CancelEventHandler(WindowClosing);

            // Nothing is selected once the list is first filled, so these start disabled; from
            // here on UpdateMacroSelection keeps them in step with the selection.
            _runButton.Enabled = false;
            _modifyButton.Enabled = false;
            _removeButton.Enabled = false;
            UpdateMacros();
        }

        /// <summary>
        /// Runs on every close and writes the working copy back through the manager. A failure is
        /// reported in a message box, but the close is not cancelled, so the edits from this
        /// session are not kept.
        /// </summary>
        private void WindowClosing(object sender, EventArgs e)
        {
            try
            {
                _macroManager.PersistKeyboardMacros(_macros);
            }
            catch
            {
                MsgBox.Show(this, KxGuiResources.KeyboardMacrosDialog_UnableToSave, KxGuiResources.KeyboardMacrosDialog_KeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

		private void RunMacro(object sender, EventArgs e)
		{
			try
			{
				// The list item is the table key. A missing selection or a missing macro makes
				// this throw, and the exception is only logged as a warning, not shown to the
				// user.
				KeyboardMacro keyboardMacro = (KeyboardMacro) _macros[_listBox.SelectedItem];
				_rcCore.SendKeyboardMacro(keyboardMacro.GetMacro(), true);
			}
			catch(Exception ex)
			{
				Logger.Warn("Error Running KeyboardMacro", ex);
			}
		}
        private void AddOrModifyMacro(KeyboardMacro macro)
        {
            // KeyboardMacroDialog receives the working table itself, with null meaning a new
            // macro. The list is rebuilt only when that dialog returns OK, so a cancelled edit
            // leaves the list as it was.
            KeyboardMacroDialog k = new KeyboardMacroDialog(macro, _macros);
            k.ShowDialog(this);
            if (k.DialogResult == DialogResult.OK)
            {
                UpdateMacros();
                UpdateMacroSelection();
            }
        }

        private void AddMacro(Object sender, EventArgs e)
        {
            AddOrModifyMacro(null);
        }

        private void ModifyMacro(Object sender, EventArgs e)
        {
            // Reached only with exactly one item selected, because UpdateMacroSelection disables
            // Modify otherwise.
            KeyboardMacro macro = (KeyboardMacro)_macros[_listBox.SelectedItem];
            AddOrModifyMacro(macro);
        }

        private void RemoveMacros(Object sender, EventArgs e)
        {
            if (_listBox.SelectedItems.Count == 0)
            {
                return;
            }

            // The prompt is built from singular or plural lead text, a blank line, each selected
            // key on its own tab-indented line, a blank line and closing text. For keys a and b it
            // reads: lead text, blank line, tab a, tab b, blank line, closing text.
            string prompt = "";
            if (_listBox.SelectedItems.Count == 1)
            {
                prompt += KxGuiResources.KeyboardMacrosDialog_DeleteConfirmationOneMacro1;
            }
            else
            {
                prompt += KxGuiResources.KeyboardMacrosDialog_DeleteConfirmationMultipleMacros1;
            }

            prompt += "\n\n";

            foreach (string key in _listBox.SelectedItems)
            {
                prompt += "\t" + key + "\n";
            }

            prompt += "\n";

            if (_listBox.SelectedItems.Count == 1)
            {
                prompt += KxGuiResources.KeyboardMacrosDialog_DeleteConfirmationOneMacro2;
            }
            else
            {
                prompt += KxGuiResources.KeyboardMacrosDialog_DeleteConfirmationMultipleMacros2;
            }

            if (MsgBox.Show(this, prompt, KxGuiResources.KeyboardMacrosDialog_KeyboardMacros, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Removing from the table while iterating SelectedItems works because the list box
            // keeps its items and selection until UpdateMacros clears it.
            foreach (string key in _listBox.SelectedItems)
            {
                _macros.Remove(key);
            }

            // Rebuilding clears the selection, so UpdateMacroSelection must run afterwards to
            // disable the buttons that no longer have a target.
            UpdateMacros();
            UpdateMacroSelection();
        }

        private void SelectionChanged(Object sender, EventArgs e)
        {
            UpdateMacroSelection();
        }

        private void UpdateMacroSelection()
        {
            // Modify and Run act on a single macro, so they need exactly one selected item; Remove
            // accepts any non-zero count.
            _modifyButton.Enabled = (_listBox.SelectedItems.Count == 1);
            _runButton.Enabled = (_listBox.SelectedItems.Count == 1);
            _removeButton.Enabled = (_listBox.SelectedItems.Count >= 1);
        }

        private void UpdateMacros()
        {
            // Clearing the items also drops the selection, so callers refresh the button state
            // after this method returns.
            _listBox.Items.Clear();

            List<string> l = new List<string>();
            foreach (string key in _macros.Keys)
            {
                l.Add(key);
            }
            // Hashtable order is unspecified, so the keys are sorted with the default string
            // comparer to give an alphabetical list.
            l.Sort();

            foreach (string key in l)
            {
                _listBox.Items.Add(key);
            }
        }
    }
}
