/*
 * A level picker shown with ShowDialog: the caller fills checkedListBoxLevels and passes its own
 * list, OK replaces that list's contents with the checked item texts and returns DialogResult.OK,
 * and Cancel or Esc returns Cancel and leaves the list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MELRONO
{
    /// <summary>
    /// Lets the user pick the levels that get viewpoints. The caller fills checkedListBoxLevels;
    /// OK writes the checked names into the caller's list.
    /// </summary>
    public class LevelSelectorForm : Form
    {
        private List<string> m_selectedLevels;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Keeps the caller's list object and refills it on OK.
        /// </summary>
        public LevelSelectorForm(ref List<string> selectedLevels)
        {
            InitializeComponent();
            m_selectedLevels = selectedLevels;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Clearing first leaves exactly the checked items, in list order; with none checked
            // the list ends empty.
            m_selectedLevels.Clear();
            foreach (object item in checkedListBoxLevels.CheckedItems)
            {
                m_selectedLevels.Add(item.ToString());
            }
            // Ends ShowDialog with OK; Enter also lands here since buttonOK is the AcceptButton.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.labelLevels = new System.Windows.Forms.Label();
            this.checkedListBoxLevels = new System.Windows.Forms.CheckedListBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelLevels
            // 
            this.labelLevels.AutoSize = true;
            this.labelLevels.Location = new System.Drawing.Point(9, 9);
            this.labelLevels.Name = "labelLevels";
            this.labelLevels.Size = new System.Drawing.Size(176, 13);
            this.labelLevels.TabIndex = 3;
            this.labelLevels.Text = "Create viewpoints for these levels:";
            // 
            // checkedListBoxLevels
            // 
            this.checkedListBoxLevels.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.checkedListBoxLevels.CheckOnClick = true;
            this.checkedListBoxLevels.FormattingEnabled = true;
            this.checkedListBoxLevels.IntegralHeight = false;
            this.checkedListBoxLevels.Location = new System.Drawing.Point(12, 28);
            this.checkedListBoxLevels.Name = "checkedListBoxLevels";
            this.checkedListBoxLevels.Size = new System.Drawing.Size(260, 190);
            this.checkedListBoxLevels.TabIndex = 0;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.Location = new System.Drawing.Point(116, 227);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(197, 227);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // LevelSelectorForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.labelLevels);
            this.Controls.Add(this.checkedListBoxLevels);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "LevelSelectorForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select Levels";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Public so the caller can add the level names before showing the form.
        /// </summary>
        public CheckedListBox checkedListBoxLevels;
        private Label labelLevels;
        private Button buttonOK;
        private Button buttonCancel;
    }
}
