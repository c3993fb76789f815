using System;
using System.Windows.Forms;

namespace MELRONO
{
    /// <summary>
    /// Progress window shown without a modal loop while DataGenerator exports. The generator keeps
    /// the UI alive with Application.DoEvents and polls CancelProcess, which the Cancel button sets.
    /// </summary>
    public class RevitExportCancelForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        public RevitExportCancelForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True once the user asked to stop the export.
        /// </summary>
        public bool CancelProcess { get; set; }

        /// <summary>
        /// Sets the bar's position, kept within its range.
        /// </summary>
        public void SetCurProgress(int value)
        {
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(value, progressBar.Maximum));
        }

        public void SetMaxProgress(int max)
        {
            progressBar.Maximum = Math.Max(max, progressBar.Minimum);
        }

        /// <summary>
        /// Moves the bar by one step; it stops at the maximum.
        /// </summary>
        public void IncrProgress()
        {
            if (progressBar.Value < progressBar.Maximum)
            {
                progressBar.Value = progressBar.Value + 1;
            }
        }

        public void SetProgressLabel(string text)
        {
            lowerLabel.Text = text;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            CancelProcess = true;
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
            this.upperLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lowerLabel = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // upperLabel
            // 
            this.upperLabel.Location = new System.Drawing.Point(12, 9);
            this.upperLabel.Name = "upperLabel";
            this.upperLabel.Size = new System.Drawing.Size(360, 17);
            this.upperLabel.TabIndex = 0;
            this.upperLabel.Text = "Exporting to Garsato...";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 29);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(360, 23);
            this.progressBar.TabIndex = 1;
            // 
            // lowerLabel
            // 
            this.lowerLabel.Location = new System.Drawing.Point(12, 59);
            this.lowerLabel.Name = "lowerLabel";
            this.lowerLabel.Size = new System.Drawing.Size(273, 17);
            this.lowerLabel.TabIndex = 2;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(297, 58);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // RevitExportCancelForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 93);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.lowerLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.upperLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RevitExportCancelForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Garsato Export";
            this.ResumeLayout(false);

        }

        #endregion

        public Label upperLabel;
        private ProgressBar progressBar;
        private Label lowerLabel;
        private Button buttonCancel;
    }
}
