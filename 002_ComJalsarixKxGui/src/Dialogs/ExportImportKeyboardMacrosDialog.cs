/*
 * Lists the names in a macro table as checked items, lets the user choose a subset, and on OK
 * either exports the chosen macros to an XML file or merges them into the manager's own table.
 * Import resolves name clashes one macro at a time through the nested ConfirmationDialog and a
 * rename dialog, then clears clashing hotkeys and persists the merged table through the manager.
 * The OK button's enabled state is kept in step with the checked items by Checked and
 * HandleCheckCount. LoadMacrosFromFile is a static helper that reads a table from a user-chosen
 * XML file and returns null when nothing is loaded.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;

namespace Com.Jalsarix.KxGui.Dialogs
{
    class ExportImportKeyboardMacrosDialog : Form
    {
        /// <summary>
        /// Chooses what HandleOk does: true runs Import and false runs Export. It is fixed by which
        /// public constructor was used.
        /// </summary>
        bool _isImport;

        CheckedListBox _macrosListBox;
        KeyboardMacroManager _macroManager;
        /// <summary>
        /// Source table whose string keys fill the list. For export it is the manager's own
        /// KeyboardMacros table; for import it is the table handed in. Import casts its values to
        /// KeyboardMacro.
        /// </summary>
        Hashtable _macros;
        /// <summary>
        /// Kept as a field because Checked and HandleCheckCount change its Enabled state after
        /// construction.
        /// </summary>
        Button _btnOk;

        /// <summary>
        /// Export form: lists the macros the manager already holds.
        /// </summary>
        public ExportImportKeyboardMacrosDialog(KeyboardMacroManager macroManager)
            : this(false, macroManager, macroManager.KeyboardMacros)
        { }

        /// <summary>
        /// Import form: lists the macros in the given table, which will be merged into the
        /// manager's set.
        /// </summary>
        public ExportImportKeyboardMacrosDialog(KeyboardMacroManager macroManager, Hashtable macros)
            : this(true, macroManager, macros)
        { }

        private ExportImportKeyboardMacrosDialog(bool isImport, KeyboardMacroManager macroManager, Hashtable macros)
        {
            // Used to scale fixed pixel sizes; with a factor of 1.5 the list box becomes 375 by
            // 225.
            double scalingFactor = this.GetScalingFactor();

            _isImport = isImport;
            _macroManager = macroManager;
            _macros = macros;

            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.SuspendLayout();

            FlowLayoutPanel listPanel = new FlowLayoutPanel();
            listPanel.AutoSize = true;
            listPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            listPanel.Padding = new Padding(10);
            listPanel.Margin = new Padding(0);
            listPanel.BorderStyle = BorderStyle.FixedSingle;
            listPanel.Margin = new Padding(1);
            listPanel.Dock = DockStyle.Fill;

            _macrosListBox = new CheckedListBox();
            _macrosListBox.ScrollAlwaysVisible = false;
            _macrosListBox.SelectionMode = SelectionMode.One;
            _macrosListBox.Size = new Size((int)(250 * scalingFactor), (int)(150 * scalingFactor));
            _macrosListBox.CheckOnClick = true;
            // ItemCheck is raised before the item's state changes, so Checked has to reason from
            // e.CurrentValue and e.NewValue, not from CheckedItems alone.
            _macrosListBox.ItemCheck += new ItemCheckEventHandler(Checked);

            FlowLayoutPanel selectPanel = new FlowLayoutPanel();
            selectPanel.AutoSize = true;
            selectPanel.FlowDirection = FlowDirection.TopDown;
            selectPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            selectPanel.Padding = new Padding(9, 5, 9, 9);
            selectPanel.Margin = new Padding(0);
            selectPanel.Dock = DockStyle.Fill;
            selectPanel.SuspendLayout();
            Button btnSelectAll = new Button();
            btnSelectAll.AutoSize = true;
            btnSelectAll.Text = KxGuiResources.ExportImportKeyboardMacrosDialog_SelectAll;
            btnSelectAll.Click += new EventHandler(SelectAll);
            Button btnDeselectAll = new Button();
            btnDeselectAll.AutoSize = true;
            btnDeselectAll.Text = KxGuiResources.ExportImportKeyboardMacrosDialog_DeselectAll;
            btnDeselectAll.Click += new EventHandler(DeselectAll);
            selectPanel.Controls.Add(btnSelectAll);
            selectPanel.Controls.Add(btnDeselectAll);
            Control[] selectControls = { btnSelectAll, btnDeselectAll };
            UIUtils.equalizeControls(selectControls);
            selectPanel.ResumeLayout();

            listPanel.Controls.Add(_macrosListBox);
            listPanel.Controls.Add(selectPanel);
            listPanel.ResumeLayout();

            FlowLayoutPanel okCancelPanel = new FlowLayoutPanel();
            okCancelPanel.AutoSize = true;
            okCancelPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            okCancelPanel.Padding = new Padding(9, 5, 9, 9);
            okCancelPanel.Margin = new Padding(0);
            okCancelPanel.Dock = DockStyle.Fill;
            okCancelPanel.SuspendLayout();
            _btnOk = new Button();
            _btnOk.Text = KxGuiResources.OK;
            _btnOk.AutoSize = true;
            _btnOk.Click += new EventHandler(HandleOk);
            Button btnCancel = new Button();
            btnCancel.AutoSize = true;
            btnCancel.Text = KxGuiResources.Cancel;
            btnCancel.DialogResult = DialogResult.Cancel;
            okCancelPanel.Controls.Add(_btnOk);
            okCancelPanel.Controls.Add(btnCancel);
            selectControls = new Control[] { _btnOk, btnCancel };
            UIUtils.equalizeControls(selectControls);
            okCancelPanel.ResumeLayout();

            TableLayoutPanel mainPanel = new TableLayoutPanel();
            mainPanel.AutoSize = true;
            mainPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainPanel.Margin = new Padding(0);
            
            mainPanel.ColumnCount = 1;
            mainPanel.RowCount = 2;
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(listPanel, 0, 0);
            mainPanel.Controls.Add(okCancelPanel, 0, 1);
            okCancelPanel.Anchor = AnchorStyles.Right;
            mainPanel.ResumeLayout();

            int i = 0;
            List<string> names = new List<string>();
            // Hashtable enumeration order is not defined, so the keys are copied and sorted to
            // show the names alphabetically.
            foreach (string name in _macros.Keys)
                names.Add(name);
            names.Sort();
            foreach (string name in names)
            {
                _macrosListBox.Items.Add(name);
                // Items.Add appends, so i matches the new item's index; every item starts checked.
                _macrosListBox.SetItemChecked(i++, true);
            }

            this.Controls.Add(mainPanel);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            this.Text = isImport ?
                KxGuiResources.ExportImportKeyboardMacrosDialog_ImportKeyboardMacros :
                KxGuiResources.ExportImportKeyboardMacrosDialog_ExportKeyboardMacros;
            this.Padding = new Padding(0);

            this.ShowInTaskbar = false;

            this.ResumeLayout(false);

            // With btnCancel's DialogResult set to Cancel, both Escape and the button close the
            // dialog with a Cancel result.
            this.CancelButton = btnCancel;

            // Sets the initial OK state: with an empty source table nothing is checked and OK
            // starts disabled.
            HandleCheckCount();
        }

        private void HandleOk(object sender, EventArgs e)
        {
            if (_isImport)
                Import();
            else
                Export();
        }

        /// <summary>
        /// Works on a copy of the manager's table, so the manager's own table is left untouched
        /// until PersistKeyboardMacros gets the merged copy. The copy shares its KeyboardMacro
        /// objects, and an imported macro may be renamed or have its hotkey cleared along the way.
        /// </summary>
        private void Import()
        {
            Hashtable importMacros = new Hashtable();
            Hashtable finalMacros = new Hashtable();
            Hashtable macros = (Hashtable)_macroManager.KeyboardMacros.Clone();

            // Only checked names are imported; each maps to its macro from the source table.
            foreach (string name in _macrosListBox.CheckedItems)
                importMacros.Add(name, _macros[name]);

            bool yesToAll = false;
            bool noToAll = false;
            bool cancelled = false;

            // A name not yet in the existing table goes straight into finalMacros. A clashing name
            // is replaced or skipped silently once YesToAll or NoToAll has been chosen; otherwise
            // the user is asked.
            foreach (DictionaryEntry entry in importMacros)
            {
                if (macros.ContainsKey(entry.Key))
                {
                    if (yesToAll)
                        finalMacros.Add(entry.Key, entry.Value);
                    else if (noToAll)
                        continue;
                    else
                    {
                        // The loop normally runs once and exits through the final break. It only
                        // repeats when the rename dialog is cancelled, so the replace question is
                        // asked again for the same macro. NoToAll sets its flag and leaves through
                        // that same break, so this macro is skipped too.
                        while (true)
                        {
                            ConfirmationDialog dlgConfirm = new ConfirmationDialog((string)entry.Key);
                            dlgConfirm.ShowDialog(this);
                            if (dlgConfirm.Result == ConfirmationResult.Yes)
                                finalMacros.Add(entry.Key, entry.Value);
                            else if (dlgConfirm.Result == ConfirmationResult.YesToAll)
                            {
                                finalMacros.Add(entry.Key, entry.Value);
                                yesToAll = true;
                            }
                            else if (dlgConfirm.Result == ConfirmationResult.No)
                                break;
                            else if (dlgConfirm.Result == ConfirmationResult.NoToAll)
                                noToAll = true;
                            else if (dlgConfirm.Result == ConfirmationResult.Rename)
                            {
                                DialogResult result;
                                string newName;
                                while (true)
                                {
                                    // The rename dialog is shown again until the user cancels or
                                    // gives a name not already in the existing or imported macros.
                                    using (RenameKeyboardMacroDialog dlgRename = new RenameKeyboardMacroDialog((string)entry.Key))
                                    {
                                        result = dlgRename.ShowDialog(this);
                                        newName = dlgRename.MacroName;
                                    }

                                    if (result == DialogResult.Cancel)
                                        break;

                                    // The new name must be free in the existing, imported and
                                    // already accepted tables; otherwise a later Add into
                                    // finalMacros or macros could throw on a duplicate key.
                                    if (!macros.ContainsKey(newName) && !importMacros.ContainsKey(newName) && !finalMacros.ContainsKey(newName))
                                        break;

                                    MsgBox.Show(this,
                                        string.Format(KxGuiResources.ExportImportKeyboardMacrosDialog_MacroAlreadyExists, newName),
                                        KxGuiResources.ExportImportKeyboardMacrosDialog_DuplicateMacro,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Exclamation);
                                }

                                // Cancel was clicked in the RenameDialog, so we want to re-ask if we want to replace this macro again.
                                if (result == DialogResult.Cancel)
                                    continue;

                                ((KeyboardMacro)entry.Value).Name = newName;
                                // The renamed macro is stored under its new key, while
                                // importMacros keeps the old one.
                                finalMacros.Add(newName, entry.Value);
                            }
                            else
                            {
                                // Cancel drops every macro accepted so far and stops the outer
                                // loop. Result starts as Cancel, so closing the confirmation
                                // dialog any other way lands here too. The unchanged copy is still
                                // persisted afterwards, and the dialog closes with OK.
                                finalMacros.Clear();
                                cancelled = true;
                                break;
                            }
                            break;
                        }

                        if (cancelled)
                            break;
                    }
                }
                else
                    finalMacros.Add(entry.Key, entry.Value);
            }

            // Each accepted macro is removed first so a replaced name does not make Add throw. If
            // any remaining macro already uses the incoming macro's hotkey, the incoming macro's
            // hotkey is set to -1, a value the check itself skips. For example, an existing macro
            // on hotkey 5 and an imported one on hotkey 5 leave the import at -1. Earlier imports
            // count as existing for later ones.
            foreach (DictionaryEntry entry in finalMacros)
            {
                macros.Remove(entry.Key);

                foreach (KeyboardMacro macro in macros.Values)
                {
                    if (macro.HotKey != -1 &&
                        macro.HotKey == ((KeyboardMacro)entry.Value).HotKey)
                        ((KeyboardMacro)entry.Value).HotKey = -1;
                }

                macros.Add(entry.Key, entry.Value);
            }

            // A save failure shows an error box, but the code then still sets OK and closes.
            try
            {
                _macroManager.PersistKeyboardMacros(macros);
            }
            catch { MsgBox.Show(this, KxGuiResources.ExportImportKeyboardMacrosDialog_UnableToSave, KxGuiResources.ExportImportKeyboardMacrosDialog_ImportKeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error); }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Cancel doubles as the default result when the confirmation dialog is closed without a
        /// button.
        /// </summary>
        private enum ConfirmationResult { Yes, YesToAll, No, NoToAll, Rename, Cancel };

        /// <summary>
        /// Shows the clashing macro name with a warning icon and six buttons. Each button stores
        /// its choice in Result and closes the dialog, which Import reads after ShowDialog returns.
        /// </summary>
        private class ConfirmationDialog : Form
        {
            public ConfirmationResult Result { get; private set; }

            Button _btnYes;
            Button _btnYesAll;
            Button _btnNo;
            Button _btnNoAll;
            Button _btnRename;
            Button _btnCancel;

            public ConfirmationDialog(string name)
            {
                double scalingFactor = this.GetScalingFactor();

                // Starting at Cancel means closing through the title bar or Escape reports Cancel.
                Result = ConfirmationResult.Cancel;

                this.StartPosition = FormStartPosition.CenterParent;
                this.AutoSize = true;
                this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                this.SuspendLayout();

                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.AutoSize = true;
                panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                panel.Padding = new Padding(9, 5, 9, 5);
                panel.Margin = new Padding(0);
                panel.Dock = DockStyle.Fill;
                panel.SuspendLayout();
                Label macroName = new Label();
                macroName.AutoSize = true;
                // The name sits on its own indented line between the "already exists" and
                // "replace" messages.
                macroName.Text =
                    KxGuiResources.ExportImportKeyboardMacrosDialog_AlreadyExists + "\n\n        " +
                    name + "\n\n" +
                    KxGuiResources.ExportImportKeyboardMacrosDialog_ReplaceMacro;
                macroName.Dock = DockStyle.Fill;
                macroName.Padding = new Padding(3);

                Label icon = new Label();
                icon.Image = SystemIcons.Warning.ToBitmap();
                icon.Size = new Size((int)(32 * scalingFactor), (int)(32 * scalingFactor));
                icon.Dock = DockStyle.Fill;
                icon.Padding = new Padding(3);

                panel.Controls.Add(icon);
                panel.Controls.Add(macroName);

                panel.ResumeLayout();

                FlowLayoutPanel yesNoPanel = new FlowLayoutPanel();
                yesNoPanel.AutoSize = true;
                yesNoPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                yesNoPanel.Padding = new Padding(9, 5, 9, 9);
                yesNoPanel.Margin = new Padding(0);
                yesNoPanel.Dock = DockStyle.Fill;
                yesNoPanel.SuspendLayout();
                _btnYes = new Button();
                _btnYes.Text = KxGuiResources.Yes;
                _btnYes.AutoSize = true;
                _btnYes.Click += new EventHandler(HandleButton);
                _btnYesAll = new Button();
                _btnYesAll.Text = KxGuiResources.YesToAll;
                _btnYesAll.AutoSize = true;
                _btnYesAll.Click += new EventHandler(HandleButton);
                _btnNo = new Button();
                _btnNo.Text = KxGuiResources.No;
                _btnNo.AutoSize = true;
                _btnNo.Click += new EventHandler(HandleButton);
                _btnNoAll = new Button();
                _btnNoAll.Text = KxGuiResources.NoToAll;
                _btnNoAll.AutoSize = true;
                _btnNoAll.Click += new EventHandler(HandleButton);
                _btnRename = new Button();
                _btnRename.Text = KxGuiResources.Rename;
                _btnRename.AutoSize = true;
                _btnRename.Click += new EventHandler(HandleButton);
                _btnCancel = new Button();
                _btnCancel.Text = KxGuiResources.Cancel;
                _btnCancel.AutoSize = true;
                _btnCancel.Click += new EventHandler(HandleButton);
                yesNoPanel.Controls.Add(_btnYes);
                yesNoPanel.Controls.Add(_btnYesAll);
                yesNoPanel.Controls.Add(_btnNo);
                yesNoPanel.Controls.Add(_btnNoAll);
                yesNoPanel.Controls.Add(_btnRename);
                yesNoPanel.Controls.Add(_btnCancel);
                Control[] selectControls = { _btnYes, _btnYesAll, _btnNo, _btnNoAll, _btnRename, _btnCancel };
                UIUtils.equalizeControls(selectControls);
                yesNoPanel.ResumeLayout();

                TableLayoutPanel mainPanel = new TableLayoutPanel();
                mainPanel.AutoSize = true;
                mainPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                mainPanel.Margin = new Padding(0);
                
                mainPanel.ColumnCount = 1;
                mainPanel.RowCount = 2;
                mainPanel.SuspendLayout();
                mainPanel.Controls.Add(panel, 0, 0);
                mainPanel.Controls.Add(yesNoPanel, 0, 1);
                yesNoPanel.Anchor = AnchorStyles.Right;
                mainPanel.ResumeLayout();

                this.Controls.Add(mainPanel);

                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;

                this.Text = KxGuiResources.ExportImportKeyboardMacrosDialog_ImportKeyboardMacros;
                this.Padding = new Padding(0);

                this.ShowInTaskbar = false;

                this.ResumeLayout(false);

                this.CancelButton = _btnCancel;
            }

            /// <summary>
            /// All six buttons share this handler and are told apart by sender; any other sender
            /// gives Cancel.
            /// </summary>
            private void HandleButton(object sender, EventArgs e)
            {
                if (sender == _btnYes)
                    Result = ConfirmationResult.Yes;
                else if (sender == _btnYesAll)
                    Result = ConfirmationResult.YesToAll;
                else if (sender == _btnNo)
                    Result = ConfirmationResult.No;
                else if (sender == _btnNoAll)
                    Result = ConfirmationResult.NoToAll;
                else if (sender == _btnRename)
                    Result = ConfirmationResult.Rename;
                else
                    Result = ConfirmationResult.Cancel;

                this.Close();
            }
        }

        /// <summary>
        /// Each SetItemChecked raises ItemCheck and so calls Checked. HandleCheckCount then sets
        /// the OK state from the final count.
        /// </summary>
        private void SelectAll(object sender, EventArgs e)
        {
            for (int i = 0; i < _macrosListBox.Items.Count; i++)
                _macrosListBox.SetItemChecked(i, true);
            HandleCheckCount();
        }

        /// <summary>
        /// After every item is cleared the count is zero, so HandleCheckCount disables OK.
        /// </summary>
        private void DeselectAll(object sender, EventArgs e)
        {
            for (int i = 0; i < _macrosListBox.Items.Count; i++)
                _macrosListBox.SetItemChecked(i, false);
            HandleCheckCount();
        }

        /// <summary>
        /// Because ItemCheck fires before CheckedItems is updated, the count still includes the
        /// item being changed. OK is disabled only when the single checked item is being unchecked;
        /// any other change enables it. For example, one item checked and then unchecked gives a
        /// count of 1, Checked to Unchecked, so OK is disabled.
        /// </summary>
        private void Checked(object sender, ItemCheckEventArgs e)
        {
            _btnOk.Enabled = _macrosListBox.CheckedItems.Count == 1 && e.CurrentValue == CheckState.Checked && e.NewValue == CheckState.Unchecked ?
                false : true;
        }

        /// <summary>
        /// Used wherever CheckedItems already reflects the final state: after construction and
        /// after the select or deselect buttons.
        /// </summary>
        private void HandleCheckCount()
        {
            _btnOk.Enabled = _macrosListBox.CheckedItems.Count == 0 ? false : true;
        }

        /// <summary>
        /// Writes only if the save dialog returns OK, and writes only the checked macros, through
        /// the static PersistKeyboardMacros overload that takes a file name. Either way the form
        /// then closes without setting DialogResult, so a modal caller sees Cancel.
        /// </summary>
        private void Export()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                // Filter string format is "description|pattern"; one XML entry makes FilterIndex 1
                // the only choice.
                dlg.Filter = KxGuiResources.ExportImportKeyboardMacrosDialog_XmlFiles + "|*.xml";
                dlg.FilterIndex = 1;
                dlg.Title = KxGuiResources.ExportImportKeyboardMacrosDialog_ExportTo;
                dlg.InitialDirectory = UIUtils.MYDOCUMENTS;
                if (MsgBox.ShowDialog(dlg, this) == DialogResult.OK)
                {
                    Hashtable macros = new Hashtable();
                    foreach (string name in _macrosListBox.CheckedItems)
                        macros.Add(name, _macros[name]);
                    try
                    {
                        KeyboardMacroManager.PersistKeyboardMacros(macros, dlg.FileName);
                    }
                    catch (Exception) { MsgBox.Show(this, KxGuiResources.ExportImportKeyboardMacrosDialog_UnableToExport, KxGuiResources.ExportImportKeyboardMacrosDialog_ExportKeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            }
            Close();
        }

        /// <summary>
        /// Returns the table read from the chosen file, or null when the user cancels the file
        /// dialog. It also returns null, after showing an error box, when the file holds no entries
        /// or loading throws.
        /// </summary>
        public static Hashtable LoadMacrosFromFile(IWin32Window parent)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = KxGuiResources.ExportImportKeyboardMacrosDialog_XmlFiles + "|*.xml";
                dlg.FilterIndex = 1;
                dlg.Title = KxGuiResources.ExportImportKeyboardMacrosDialog_ImportFrom;
                dlg.InitialDirectory = UIUtils.MYDOCUMENTS;
                if (MsgBox.ShowDialog(dlg, parent) == DialogResult.OK)
                {
                    try
                    {
                        // The returned table is checked for entries before it is handed back, so a
                        // caller never gets an empty table.
                        Hashtable macros = KeyboardMacroManager.LoadKeyboardMacrosOrConnectionScripts(dlg.FileName);
                        if (macros.Count == 0)
                            MsgBox.Show(parent, KxGuiResources.ExportImportKeyboardMacrosDialog_NoMacrosInFile,
                                KxGuiResources.ExportImportKeyboardMacrosDialog_ImportKeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        else
                            return macros;
                    }
                    catch (Exception) { MsgBox.Show(parent, KxGuiResources.ExportImportKeyboardMacrosDialog_UnableToImport, KxGuiResources.ExportImportKeyboardMacrosDialog_ImportKeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error); }

                }
            }

            return null;
        }
    }
}
