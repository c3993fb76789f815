/*
 * A Windows Forms dialog that shows and edits the export options held in Settings.Default. Most
 * checkboxes and the distance spinner are bound two-way to settings properties in
 * InitializeComponent, so each change updates the settings object at once. The string list and the
 * resource-type combo are not bound: RestoreSettings copies them into the controls, and
 * SaveListBoxContents and SaveComboResourceType write them back and save. SetGuiElementsActivity
 * enables dependent controls from their parent checkbox and runs again from each related
 * CheckedChanged handler. Every close path saves the settings to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MELRONO.Properties;

namespace MELRONO
{
    public class ExportSettingsForm : System.Windows.Forms.Form
    {
        // Required designer variable.
        private System.ComponentModel.IContainer components;

        // Form controls
        private System.Windows.Forms.CheckBox cbLinkedDocs;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.CheckBox cb_generateWorkspaces;
        private System.Windows.Forms.CheckBox cb_useSharedCoordinates;
        private System.Windows.Forms.ListBox lb_stringsToMatch;
        private System.Windows.Forms.Button buttonAdd;
        private System.Windows.Forms.Button buttonRemove;
        private System.Windows.Forms.TextBox tb_stringInput;
        private System.Windows.Forms.CheckBox cb_onlyMatchingUserFields;
        private System.Windows.Forms.CheckBox cb_createViewpoints;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBoxLevels;
        private System.Windows.Forms.RadioButton radioButtonLevels2;
        private System.Windows.Forms.RadioButton radioButtonLevels1;
        private System.Windows.Forms.CheckBox checkBoxLevelsManualSelection;
        private System.Windows.Forms.NumericUpDown numericDistanceFromLevel;
        private System.Windows.Forms.GroupBox groupBoxGeneral;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelBuildVersion;
        private System.Windows.Forms.CheckBox cb_nestedElements;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.CheckBox cb_createFiltersFromSheets;
        private System.Windows.Forms.CheckBox cb_createResourcesFrom3D;
        private System.Windows.Forms.ComboBox comboResourceType;
        private System.Windows.Forms.Button buttonSetDefaults;

        /// <summary>
        /// InitializeComponent must run first, because RestoreSettings fills controls and bindings
        /// that it creates.
        /// </summary>
        public ExportSettingsForm()
        {
            InitializeComponent();

            // If restoring fails, the settings are reset to their defaults and restored again. The
            // result of the second RestoreSettings call is not checked, so the form opens even if
            // that call also fails.
            if (!RestoreSettings())
            {
                ResetSettings();
                RestoreSettings();
            }

            SetGuiElementsActivity();
        }

        /// <summary>
        /// We try to restore all settings in one go, in case of exception we return false
        /// </summary>
        /// <returns></returns>
        private bool RestoreSettings()
        {
            // The list is cleared first so a second call, after a reset, does not add the entries
            // again.
            lb_stringsToMatch.Items.Clear();
            var stringCollection = Settings.Default.s_stringsToMatch;
            // A null collection counts as a failed restore, which sends the constructor down its
            // reset path.
            if (stringCollection != null)
            {
                foreach (Object o in stringCollection)
                {
                    try
                    {
                        lb_stringsToMatch.Items.Add(o);
                    }
                    catch (Exception)
                    {
                        // restore has failed wiht exception
                        return false;
                    }
                }
            }
            else
            {
                // restore has failed
                return false;
            }

            comboResourceType.Items.Clear();

            // Items are added in the enum's declaration order, so the saved index refers to a
            // position in that order.
            foreach (var value in Enum.GetValues(typeof(CMelronoResourceType)))
            {
                try
                {
                    comboResourceType.Items.Add(value);
                }
                catch (Exception)
                {
                    // restore has failed
                    return false;
                }
            }

            try
            {
                // An index outside the item range throws and is reported as failure. For example,
                // with three enum values, a saved index of 5 returns false.
                comboResourceType.SelectedIndex = Settings.Default.s_comboResourceTypeSelectedIndex;
            }
            catch (Exception)
            {
                // restore has failed
                return false;
            }

            labelBuildVersion.Text = string.Format("{0}.{1}.{2}.{3}", CMelronoProductVersion.MAJOR(), CMelronoProductVersion.MINOR(), CMelronoProductVersion.PATCH(), CMelronoProductVersion.BUILD_NUMBER());

            // radioButtonLevels2 has no binding; its state is set as the opposite of the bound
            // radioButtonLevels1, so exactly one of the two is checked after a restore.
            radioButtonLevels2.Checked = !radioButtonLevels1.Checked;
            
            return true;
        }

        private void SetGuiElementsActivity()
        {
            tb_stringInput.Enabled = cb_onlyMatchingUserFields.Checked;
            buttonAdd.Enabled = cb_onlyMatchingUserFields.Checked;
            buttonRemove.Enabled = cb_onlyMatchingUserFields.Checked;
            lb_stringsToMatch.Enabled = cb_onlyMatchingUserFields.Checked;
            label1.Enabled = cb_onlyMatchingUserFields.Checked;
            radioButtonLevels1.Enabled = cb_createViewpoints.Checked;
            radioButtonLevels2.Enabled = cb_createViewpoints.Checked;
            // The spinner needs both conditions: viewpoints are on and the distance option is
            // chosen. If viewpoints are on but Use Level Above is chosen, it stays disabled.
            numericDistanceFromLevel.Enabled = radioButtonLevels2.Enabled && radioButtonLevels2.Checked;
            checkBoxLevelsManualSelection.Enabled = cb_createViewpoints.Checked;
            comboResourceType.Enabled = cb_createResourcesFrom3D.Checked;
        }

        // form closing methods
        private void buttonClose_Click(object sender, System.EventArgs e)
        {
            Settings.Default.Save();
            this.Close();
        }

        /// <summary>
        /// Escape with no modifier keys saves and closes; returning true marks the key as handled.
        /// Any other key, or Escape with a modifier, goes to the base handling.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (Control.ModifierKeys == Keys.None)
            {
                if (keyData == Keys.Escape)
                {
                    Settings.Default.Save();
                    this.Close();

                    return true;
                }
            }

            return base.ProcessDialogKey(keyData);
        }

        private void ExportSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This also runs when the form is closed from the title bar. Close() in the button and
            // Escape paths leads here as well, so those paths save twice.
            Settings.Default.Save();
        }

        // List box editing methods
        private void buttonAdd_Click(object sender, System.EventArgs e)
        {
            string s = tb_stringInput.Text;
            // Empty input is ignored, but the text box is still cleared and the list still saved.
            // Duplicate strings are not checked.
            if (s.Length > 0)
                lb_stringsToMatch.Items.Add(s);
            tb_stringInput.Clear();

            // save the new string list
            SaveListBoxContents();
        }

        private void buttonRemove_Click(object sender, System.EventArgs e)
        {
            int i = lb_stringsToMatch.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, so nothing is removed and nothing is
            // saved.
            if (i >= 0)
            {
                lb_stringsToMatch.Items.RemoveAt(i);

                // The selection moves up one place. Removing index 3 selects index 2, which fires
                // lb_stringsToMatch_SelectedIndexChanged and copies that item into the text box.
                // Removing index 0 leaves no item selected.
                if (i != 0)
                {
                    lb_stringsToMatch.SelectedIndex = i - 1;
                }


                // save the new string list
                SaveListBoxContents();
            }
        }


        private void SaveListBoxContents()
        {
            // The stored ArrayList is reused when present: it is cleared, refilled in list-box
            // order, then assigned back before saving.
            ArrayList stringCollection = Settings.Default.s_stringsToMatch;
            if (stringCollection == null)
            {
                stringCollection = new ArrayList();
            }

            stringCollection.Clear();

            foreach (Object o in lb_stringsToMatch.Items)
            {
                stringCollection.Add(o);
            }

            Settings.Default.s_stringsToMatch = stringCollection;
            Settings.Default.Save();
        }

        private void SaveComboResourceType()
        {
            // The combo's position is stored, not the enum value itself.
            Settings.Default.s_comboResourceTypeSelectedIndex = comboResourceType.SelectedIndex;
            Settings.Default.Save();
        }


        // form event handlers

        private void cb_onlyMatchingUserFields_CheckedChanged(object sender, EventArgs e)
        {
            SetGuiElementsActivity();
        }

        private void lb_stringsToMatch_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A selected item is copied into the input box for editing; no selection (-1) empties
            // the box.
            tb_stringInput.Text = lb_stringsToMatch.SelectedIndex >= 0 ? lb_stringsToMatch.SelectedItem.ToString() : string.Empty;
        }

        private void cb_createViewpoints_CheckedChanged(object sender, EventArgs e)
        {
            SetGuiElementsActivity();
        }

        private void radioButtonLevels2_CheckedChanged(object sender, EventArgs e)
        {
            SetGuiElementsActivity();
        }

        private void comboResourceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveComboResourceType();
        }

        private void cb_createResourcesFrom3D_CheckedChanged(object sender, EventArgs e)
        {
            SetGuiElementsActivity();
        }


        private void buttonSetDefaults_Click(object sender, EventArgs e)
        {
            // The list and combo are reloaded only if the reset succeeded. The control enabling is
            // recomputed in both cases.
            if (ResetSettings())
            {
                RestoreSettings();
            }

            SetGuiElementsActivity();
        }

        /// <summary>
        /// A failed reset returns false with no message. On success the user sees a message box,
        /// which also appears during construction when the first restore fails.
        /// </summary>
        private bool ResetSettings()
        {
            try
            {
                Settings.Default.Reset();
            }
            catch (Exception)
            {
                return false;
            }

            MessageBox.Show("Settings were reset to default values.");
            return true;
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer's component container is disposed here; base.Dispose disposes the
            // form itself and its controls.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonClose = new System.Windows.Forms.Button();
            this.lb_stringsToMatch = new System.Windows.Forms.ListBox();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.tb_stringInput = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBoxLevels = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.checkBoxLevelsManualSelection = new System.Windows.Forms.CheckBox();
            this.radioButtonLevels2 = new System.Windows.Forms.RadioButton();
            this.numericDistanceFromLevel = new System.Windows.Forms.NumericUpDown();
            this.radioButtonLevels1 = new System.Windows.Forms.RadioButton();
            this.cb_createViewpoints = new System.Windows.Forms.CheckBox();
            this.groupBoxGeneral = new System.Windows.Forms.GroupBox();
            this.comboResourceType = new System.Windows.Forms.ComboBox();
            this.cb_createResourcesFrom3D = new System.Windows.Forms.CheckBox();
            this.cb_createFiltersFromSheets = new System.Windows.Forms.CheckBox();
            this.cb_nestedElements = new System.Windows.Forms.CheckBox();
            this.cb_useSharedCoordinates = new System.Windows.Forms.CheckBox();
            this.cbLinkedDocs = new System.Windows.Forms.CheckBox();
            this.cb_generateWorkspaces = new System.Windows.Forms.CheckBox();
            this.labelBuildVersion = new System.Windows.Forms.Label();
            this.cb_onlyMatchingUserFields = new System.Windows.Forms.CheckBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.buttonSetDefaults = new System.Windows.Forms.Button();
            this.groupBoxLevels.SuspendLayout();
            this.groupBoxGeneral.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonClose.Location = new System.Drawing.Point(282, 592);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(76, 23);
            this.buttonClose.TabIndex = 16;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // lb_stringsToMatch
            // 
            this.lb_stringsToMatch.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lb_stringsToMatch.FormattingEnabled = true;
            this.lb_stringsToMatch.Location = new System.Drawing.Point(11, 389);
            this.lb_stringsToMatch.Name = "lb_stringsToMatch";
            this.lb_stringsToMatch.Size = new System.Drawing.Size(265, 225);
            this.lb_stringsToMatch.TabIndex = 15;
            this.lb_stringsToMatch.SelectedIndexChanged += new System.EventHandler(this.lb_stringsToMatch_SelectedIndexChanged);
            // 
            // buttonAdd
            // 
            this.buttonAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonAdd.Location = new System.Drawing.Point(282, 361);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(76, 23);
            this.buttonAdd.TabIndex = 13;
            this.buttonAdd.Text = "Add";
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonRemove.Location = new System.Drawing.Point(282, 389);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(76, 23);
            this.buttonRemove.TabIndex = 14;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // tb_stringInput
            // 
            this.tb_stringInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tb_stringInput.Location = new System.Drawing.Point(11, 363);
            this.tb_stringInput.Name = "tb_stringInput";
            this.tb_stringInput.Size = new System.Drawing.Size(265, 20);
            this.tb_stringInput.TabIndex = 12;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 345);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(112, 13);
            this.label1.TabIndex = 26;
            this.label1.Text = "Parameters To Export:";
            // 
            // groupBoxLevels
            // 
            this.groupBoxLevels.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxLevels.Controls.Add(this.label2);
            this.groupBoxLevels.Controls.Add(this.checkBoxLevelsManualSelection);
            this.groupBoxLevels.Controls.Add(this.radioButtonLevels2);
            this.groupBoxLevels.Controls.Add(this.numericDistanceFromLevel);
            this.groupBoxLevels.Controls.Add(this.radioButtonLevels1);
            this.groupBoxLevels.Controls.Add(this.cb_createViewpoints);
            this.groupBoxLevels.Location = new System.Drawing.Point(11, 190);
            this.groupBoxLevels.Name = "groupBoxLevels";
            this.groupBoxLevels.Size = new System.Drawing.Size(347, 112);
            this.groupBoxLevels.TabIndex = 24;
            this.groupBoxLevels.TabStop = false;
            this.groupBoxLevels.Text = "Levels";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(223, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(10, 23);
            this.label2.TabIndex = 25;
            this.label2.Text = "m";
            // 
            // checkBoxLevelsManualSelection
            // 
            this.checkBoxLevelsManualSelection.AutoSize = true;
            this.checkBoxLevelsManualSelection.Checked = Settings.Default.s_levelManualSelection;
            this.checkBoxLevelsManualSelection.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_levelManualSelection", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxLevelsManualSelection.Location = new System.Drawing.Point(6, 91);
            this.checkBoxLevelsManualSelection.Name = "checkBoxLevelsManualSelection";
            this.checkBoxLevelsManualSelection.Size = new System.Drawing.Size(135, 17);
            this.checkBoxLevelsManualSelection.TabIndex = 10;
            this.checkBoxLevelsManualSelection.Text = "Select Levels Manually";
            this.checkBoxLevelsManualSelection.UseVisualStyleBackColor = true;
            // 
            // radioButtonLevels2
            // 
            this.radioButtonLevels2.AutoSize = true;
            this.radioButtonLevels2.Location = new System.Drawing.Point(24, 65);
            this.radioButtonLevels2.Name = "radioButtonLevels2";
            this.radioButtonLevels2.Size = new System.Drawing.Size(125, 17);
            this.radioButtonLevels2.TabIndex = 8;
            this.radioButtonLevels2.Text = "Distance From Level:";
            this.radioButtonLevels2.UseVisualStyleBackColor = true;
            this.radioButtonLevels2.CheckedChanged += new System.EventHandler(this.radioButtonLevels2_CheckedChanged);
            // 
            // numericDistanceFromLevel
            // 
            this.numericDistanceFromLevel.DataBindings.Add(new System.Windows.Forms.Binding("Value", Settings.Default, "s_numericDistanceFromLevel", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.numericDistanceFromLevel.DecimalPlaces = 3;
            this.numericDistanceFromLevel.Location = new System.Drawing.Point(155, 65);
            this.numericDistanceFromLevel.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.numericDistanceFromLevel.Name = "numericDistanceFromLevel";
            this.numericDistanceFromLevel.Size = new System.Drawing.Size(68, 20);
            this.numericDistanceFromLevel.TabIndex = 9;
            this.numericDistanceFromLevel.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericDistanceFromLevel.Value = Settings.Default.s_numericDistanceFromLevel;
            // 
            // radioButtonLevels1
            // 
            this.radioButtonLevels1.AutoSize = true;
            this.radioButtonLevels1.Checked = Settings.Default.s_useLevelAbove;
            this.radioButtonLevels1.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_useLevelAbove", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.radioButtonLevels1.Location = new System.Drawing.Point(24, 42);
            this.radioButtonLevels1.Name = "radioButtonLevels1";
            this.radioButtonLevels1.Size = new System.Drawing.Size(107, 17);
            this.radioButtonLevels1.TabIndex = 7;
            this.radioButtonLevels1.TabStop = true;
            this.radioButtonLevels1.Text = "Use Level Above";
            this.radioButtonLevels1.UseVisualStyleBackColor = true;
            // 
            // cb_createViewpoints
            // 
            this.cb_createViewpoints.AutoSize = true;
            this.cb_createViewpoints.Checked = Settings.Default.s_createViewpoints;
            this.cb_createViewpoints.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_createViewpoints", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_createViewpoints.Location = new System.Drawing.Point(6, 19);
            this.cb_createViewpoints.Name = "cb_createViewpoints";
            this.cb_createViewpoints.Size = new System.Drawing.Size(186, 17);
            this.cb_createViewpoints.TabIndex = 6;
            this.cb_createViewpoints.Text = "Create Viewpoints For Each Level";
            this.cb_createViewpoints.UseVisualStyleBackColor = true;
            this.cb_createViewpoints.CheckedChanged += new System.EventHandler(this.cb_createViewpoints_CheckedChanged);
            // 
            // groupBoxGeneral
            // 
            this.groupBoxGeneral.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxGeneral.Controls.Add(this.comboResourceType);
            this.groupBoxGeneral.Controls.Add(this.cb_createResourcesFrom3D);
            this.groupBoxGeneral.Controls.Add(this.cb_createFiltersFromSheets);
            this.groupBoxGeneral.Controls.Add(this.cb_nestedElements);
            this.groupBoxGeneral.Controls.Add(this.cb_useSharedCoordinates);
            this.groupBoxGeneral.Controls.Add(this.cbLinkedDocs);
            this.groupBoxGeneral.Controls.Add(this.cb_generateWorkspaces);
            this.groupBoxGeneral.Location = new System.Drawing.Point(11, 67);
            this.groupBoxGeneral.Name = "groupBoxGeneral";
            this.groupBoxGeneral.Size = new System.Drawing.Size(347, 118);
            this.groupBoxGeneral.TabIndex = 23;
            this.groupBoxGeneral.TabStop = false;
            this.groupBoxGeneral.Text = "General";
            // 
            // comboResourceType
            // 
            this.comboResourceType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboResourceType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboResourceType.FormattingEnabled = true;
            this.comboResourceType.Location = new System.Drawing.Point(164, 91);
            this.comboResourceType.Name = "comboResourceType";
            this.comboResourceType.Size = new System.Drawing.Size(180, 21);
            this.comboResourceType.TabIndex = 5;
            this.comboResourceType.SelectedIndexChanged += new System.EventHandler(this.comboResourceType_SelectedIndexChanged);
            // 
            // cb_createResourcesFrom3D
            // 
            this.cb_createResourcesFrom3D.AutoSize = true;
            this.cb_createResourcesFrom3D.Checked = Settings.Default.s_createResourcesFrom3D;
            this.cb_createResourcesFrom3D.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_createResourcesFrom3D.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_createResourcesFrom3D", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_createResourcesFrom3D.Location = new System.Drawing.Point(6, 96);
            this.cb_createResourcesFrom3D.Name = "cb_createResourcesFrom3D";
            this.cb_createResourcesFrom3D.Size = new System.Drawing.Size(151, 17);
            this.cb_createResourcesFrom3D.TabIndex = 4;
            this.cb_createResourcesFrom3D.Text = "Create Resources from 3D";
            this.cb_createResourcesFrom3D.UseVisualStyleBackColor = true;
            this.cb_createResourcesFrom3D.CheckedChanged += new System.EventHandler(this.cb_createResourcesFrom3D_CheckedChanged);
            // 
            // cb_createFiltersFromSheets
            // 
            this.cb_createFiltersFromSheets.AutoSize = true;
            this.cb_createFiltersFromSheets.Checked = Settings.Default.s_createFiltersFromSheets;
            this.cb_createFiltersFromSheets.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_createFiltersFromSheets", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_createFiltersFromSheets.Location = new System.Drawing.Point(6, 76);
            this.cb_createFiltersFromSheets.Name = "cb_createFiltersFromSheets";
            this.cb_createFiltersFromSheets.Size = new System.Drawing.Size(163, 17);
            this.cb_createFiltersFromSheets.TabIndex = 3;
            this.cb_createFiltersFromSheets.Text = "Create 3D Filters from Sheets";
            this.cb_createFiltersFromSheets.UseVisualStyleBackColor = true;
            // 
            // cb_nestedElements
            // 
            this.cb_nestedElements.AutoSize = true;
            this.cb_nestedElements.Checked = Settings.Default.s_nestedAsSeparate;
            this.cb_nestedElements.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_nestedAsSeparate", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_nestedElements.Location = new System.Drawing.Point(6, 36);
            this.cb_nestedElements.Name = "cb_nestedElements";
            this.cb_nestedElements.Size = new System.Drawing.Size(231, 17);
            this.cb_nestedElements.TabIndex = 1;
            this.cb_nestedElements.Text = "Export nested families as separate elements";
            this.cb_nestedElements.UseVisualStyleBackColor = true;
            // 
            // cb_useSharedCoordinates
            // 
            this.cb_useSharedCoordinates.AutoSize = true;
            this.cb_useSharedCoordinates.Checked = Settings.Default.s_useSharedCoordinates;
            this.cb_useSharedCoordinates.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_useSharedCoordinates", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_useSharedCoordinates.Location = new System.Drawing.Point(6, 56);
            this.cb_useSharedCoordinates.Name = "cb_useSharedCoordinates";
            this.cb_useSharedCoordinates.Size = new System.Drawing.Size(141, 17);
            this.cb_useSharedCoordinates.TabIndex = 2;
            this.cb_useSharedCoordinates.Text = "Use Shared Coordinates";
            this.cb_useSharedCoordinates.UseVisualStyleBackColor = true;
            // 
            // cbLinkedDocs
            // 
            this.cbLinkedDocs.Checked = Settings.Default.s_includeLinkedDocs;
            this.cbLinkedDocs.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLinkedDocs.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_includeLinkedDocs", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cbLinkedDocs.Location = new System.Drawing.Point(6, 16);
            this.cbLinkedDocs.Name = "cbLinkedDocs";
            this.cbLinkedDocs.Size = new System.Drawing.Size(176, 17);
            this.cbLinkedDocs.TabIndex = 0;
            this.cbLinkedDocs.Text = "Include Linked Documents";
            this.cbLinkedDocs.UseVisualStyleBackColor = true;
            this.cbLinkedDocs.Visible = false;
            // 
            // cb_generateWorkspaces
            // 
            this.cb_generateWorkspaces.AutoSize = true;
            this.cb_generateWorkspaces.Checked = Settings.Default.s_generateWorkspaces;
            this.cb_generateWorkspaces.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_generateWorkspaces.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_generateWorkspaces", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_generateWorkspaces.Location = new System.Drawing.Point(6, 16);
            this.cb_generateWorkspaces.Name = "cb_generateWorkspaces";
            this.cb_generateWorkspaces.Size = new System.Drawing.Size(119, 17);
            this.cb_generateWorkspaces.TabIndex = 2;
            this.cb_generateWorkspaces.Text = "Export Workspaces";
            this.cb_generateWorkspaces.UseVisualStyleBackColor = true;
            // 
            // labelBuildVersion
            // 
            this.labelBuildVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBuildVersion.AutoSize = true;
            this.labelBuildVersion.ForeColor = System.Drawing.SystemColors.GrayText;
            this.labelBuildVersion.Location = new System.Drawing.Point(316, 547);
            this.labelBuildVersion.Name = "labelBuildVersion";
            this.labelBuildVersion.Size = new System.Drawing.Size(41, 13);
            this.labelBuildVersion.TabIndex = 27;
            this.labelBuildVersion.Text = "version";
            this.labelBuildVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // cb_onlyMatchingUserFields
            // 
            this.cb_onlyMatchingUserFields.AutoSize = true;
            this.cb_onlyMatchingUserFields.Checked = Settings.Default.s_onlyMatchingUserFields;
            this.cb_onlyMatchingUserFields.DataBindings.Add(new System.Windows.Forms.Binding("Checked", Settings.Default, "s_onlyMatchingUserFields", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cb_onlyMatchingUserFields.Location = new System.Drawing.Point(11, 324);
            this.cb_onlyMatchingUserFields.Name = "cb_onlyMatchingUserFields";
            this.cb_onlyMatchingUserFields.Size = new System.Drawing.Size(182, 17);
            this.cb_onlyMatchingUserFields.TabIndex = 11;
            this.cb_onlyMatchingUserFields.Text = "Export Matching User Fields Only";
            this.cb_onlyMatchingUserFields.UseVisualStyleBackColor = true;
            this.cb_onlyMatchingUserFields.CheckedChanged += new System.EventHandler(this.cb_onlyMatchingUserFields_CheckedChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.BackgroundImage = RevitExportResource.logo;
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Location = new System.Drawing.Point(1, 1);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(367, 59);
            this.pictureBox1.TabIndex = 28;
            this.pictureBox1.TabStop = false;
            // 
            // buttonSetDefaults
            // 
            this.buttonSetDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSetDefaults.Location = new System.Drawing.Point(282, 563);
            this.buttonSetDefaults.Name = "buttonSetDefaults";
            this.buttonSetDefaults.Size = new System.Drawing.Size(76, 23);
            this.buttonSetDefaults.TabIndex = 17;
            this.buttonSetDefaults.Text = "Reset";
            this.buttonSetDefaults.UseVisualStyleBackColor = true;
            this.buttonSetDefaults.Click += new System.EventHandler(this.buttonSetDefaults_Click);
            // 
            // ExportSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(369, 626);
            this.Controls.Add(this.buttonSetDefaults);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelBuildVersion);
            this.Controls.Add(this.groupBoxLevels);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cb_onlyMatchingUserFields);
            this.Controls.Add(this.tb_stringInput);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.buttonAdd);
            this.Controls.Add(this.lb_stringsToMatch);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.groupBoxGeneral);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(510, 1024);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(380, 664);
            this.Name = "ExportSettingsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Garsato Export Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExportSettingsForm_FormClosing);
            this.groupBoxLevels.ResumeLayout(false);
            this.groupBoxLevels.PerformLayout();
            this.groupBoxGeneral.ResumeLayout(false);
            this.groupBoxGeneral.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
