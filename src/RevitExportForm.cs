/*
 * A Revit dialog that exports the active document to a file through a DataGenerator. When the form
 * loads it lists the document's 3D views, and picking one makes it the active view in Revit.
 * Export runs either from the Save button or from the public SaveFile method. Each export builds a
 * new generator against the active view at that moment, asks RevitDialogManager.SaveDialog for a
 * path, sets the workspace material and calls SaveSPFile. The returned status becomes the form's
 * DialogResult, and a warning is shown when the export fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using MELRONO;
using MELRONO.Properties;
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace MELRONO
{
    public class RevitExportForm : Form
    {
        /// <summary>
        /// Replaced at the start of each export, so the generator captures the view made active
        /// through the combo box, not the view that was active when the form was built.
        /// </summary>
        DataGenerator m_Generator;
        readonly UIApplication m_Revit;

        private SortedDictionary<String, Category> m_CategoryList = new SortedDictionary<String, Category>();
        /// <summary>
        /// Used only to switch the active view when a combo box entry is chosen.
        /// </summary>
        ExternalCommandData m_commandData;

        private System.ComponentModel.IContainer components;

        public RevitExportForm(UIApplication revit, ExternalCommandData commandData)
        {
            InitializeComponent();
            // The combo box is filled on Load, not in the constructor. Preselecting "{3D}" there
            // raises SelectedIndexChanged, so that view also becomes active as the form opens.
            Load += (sender, e) => populateCBoxViews();
            m_Revit = revit;
            m_commandData = commandData;
            m_Generator = new DataGenerator(m_Revit.Application, m_Revit.ActiveUIDocument.Document, m_Revit.ActiveUIDocument.Document.ActiveView);

            // Family documents cannot have the linked-model option enabled.
            if (revit.ActiveUIDocument.Document.IsFamilyDocument)
            {

                cbIncludeLinked.Enabled = false;
            }
        }

        /// <summary>
        /// Adds the names of every View3D element in the document, templates included, in collector
        /// order. Templates are rejected later, when one is selected. If no view is named exactly
        /// "{3D}", nothing is preselected.
        /// </summary>
        private void populateCBoxViews()
        {
            FilteredElementCollector _collector = new FilteredElementCollector(m_Revit.ActiveUIDocument.Document);
            _collector.OfClass(typeof(View));

            foreach (Element e in _collector)
            {
                View v = e as View;
                if (v is View3D)
                {
                    cboxViews.Items.Add(e.Name);
                    if (e.Name == "{3D}")
                    {
                        cboxViews.SelectedItem = "{3D}";
                    }

                }
            }
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // A null or empty path counts as cancelled: the warning is shown, DialogResult is left
            // unset and the form stays open so the user can try again.
            string fullpath = RevitDialogManager.SaveDialog();

            if (!String.IsNullOrEmpty(fullpath))
            {
                Dictionary<String, Category> selectedCategories = new Dictionary<String, Category>();
                if (!m_Revit.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    foreach (KeyValuePair<String, Category> kvp in m_CategoryList)
                    {
                        selectedCategories.Add(kvp.Key, kvp.Value);
                    }
                }

                // Rebuilt here so any view chosen in the combo box since construction is the one
                // exported.
                m_Generator = new DataGenerator(m_Revit.Application, m_Revit.ActiveUIDocument.Document, m_Revit.ActiveUIDocument.Document.ActiveView);

                // Same material values as in SaveFile: diffuse (0, 0, 1) and transmission (0.75,
                // 0.75, 0.75).
                CMelronoMaterial workspaceMaterial = new CMelronoMaterial();
                workspaceMaterial.setDiffuse(new CMelronoColorRGB(0.0F, 0.0F, 1.0F));
                workspaceMaterial.setTransmission(new CMelronoColorRGB(0.75F, 0.75F, 0.75F));
                m_Generator.SetWorkspaceMaterial(workspaceMaterial);
                // This path always builds the resource tree and sets no default resource type.
                // SaveFile takes both from stored settings.
                m_Generator.SetBuildResourceTreeOnImport(true);

                // FAILURE and CANCEL both map to Cancel, each with its own message. Any other
                // status maps to OK.
                DataGenerator.GeneratorStatus status = m_Generator.SaveSPFile(fullpath);
                if (status == DataGenerator.GeneratorStatus.FAILURE)
                {
                    DialogResult = DialogResult.Cancel;
                    MessageBox.Show(RevitExportResource.ERR_SAVE_FILE_FAILED,
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else if (status == DataGenerator.GeneratorStatus.CANCEL)
                {
                    DialogResult = DialogResult.Cancel;
                    MessageBox.Show(RevitExportResource.CANCEL_FILE_NOT_SAVED,
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    DialogResult = DialogResult.OK;
                }

                // Once a path was chosen, the form closes whatever the status was.
                Close();
            }
            else
            {
                MessageBox.Show(RevitExportResource.CANCEL_FILE_NOT_SAVED,
                    RevitExportResource.MESSAGE_BOX_TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Export path that asks for levels first, then for a file path, and applies the stored
        /// resource settings. Returns OK once the file is saved; Cancel when level selection or the
        /// path dialog is dismissed, or the export fails or is cancelled.
        /// </summary>
        public DialogResult SaveFile()
        {
            // A fresh generator is created here as well. Levels are chosen before the path, so
            // dismissing the level selector returns Cancel without showing the file dialog or
            // setting the form's DialogResult.
            m_Generator = new DataGenerator(m_Revit.Application, m_Revit.ActiveUIDocument.Document, m_Revit.ActiveUIDocument.Document.ActiveView);

            if (m_Generator.LevelSelector() != DialogResult.OK)
            {
                return DialogResult.Cancel;
            }

            string fullpath = RevitDialogManager.SaveDialog();

            if (!String.IsNullOrEmpty(fullpath))
            {
                CMelronoMaterial workspaceMaterial = new CMelronoMaterial();
                workspaceMaterial.setDiffuse(new CMelronoColorRGB(0.0F, 0.0F, 1.0F));
                workspaceMaterial.setTransmission(new CMelronoColorRGB(0.75F, 0.75F, 0.75F));
                m_Generator.SetWorkspaceMaterial(workspaceMaterial);
                // The stored s_createResourcesFrom3D flag decides whether a resource tree is built
                // on import.
                if (Settings.Default.s_createResourcesFrom3D)
                {
                    m_Generator.SetBuildResourceTreeOnImport(true);
                }
                else
                {
                    m_Generator.SetBuildResourceTreeOnImport(false);
                }

                // The stored combo index is cast straight to the enum. Any exception while reading
                // or applying it falls back to RESOURCE_TYPE_OTHER.
                try
                {
                    m_Generator.SetDefaultResourceTypeOnImport((CMelronoResourceType)Settings.Default.s_comboResourceTypeSelectedIndex);
                }        
                catch (Exception)
                {
                    m_Generator.SetDefaultResourceTypeOnImport(CMelronoResourceType.RESOURCE_TYPE_OTHER);
                }

                DataGenerator.GeneratorStatus status = m_Generator.SaveSPFile(fullpath);
                if (status == DataGenerator.GeneratorStatus.FAILURE)
                {
                    DialogResult = DialogResult.Cancel;
                    MessageBox.Show(RevitExportResource.ERR_SAVE_FILE_FAILED,
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else if (status == DataGenerator.GeneratorStatus.CANCEL)
                {
                    DialogResult = DialogResult.Cancel;
                    MessageBox.Show(RevitExportResource.CANCEL_FILE_NOT_SAVED,
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    DialogResult = DialogResult.OK;
                }

	
                // DialogResult is set before Close, so the value returned below is OK only when
                // SaveSPFile reported neither FAILURE nor CANCEL.
                Close();
                
                return DialogResult;
            }
            else
            {
                MessageBox.Show(RevitExportResource.CANCEL_FILE_NOT_SAVED,
                    RevitExportResource.MESSAGE_BOX_TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Unlike btnSave_Click, this path sets Cancel on an empty path, so the caller
                // always receives an explicit result.
                DialogResult = DialogResult.Cancel;
                return DialogResult.Cancel;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void cbIncludeLinked_CheckedChanged(object sender, EventArgs e)
        {
            // The warning appears only when the box becomes checked. Unchecking it is silent.
            if (cbIncludeLinked.Checked == true)
            {
                MessageBox.Show(RevitExportResource.WARN_PROJECT_POSITION,
                    RevitExportResource.MESSAGE_BOX_TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void cbUseDefault3DView_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The chosen name is resolved with FindView, which searches views of every type. If the
        /// first view with that name is not a View3D (for example, a plan that shares the name),
        /// the handler falls back to the view named "{3D}". Templates are refused, and in every
        /// rejected case the active view stays as it was.
        /// </summary>
        private void cboxViews_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedView = cboxViews.SelectedItem.ToString();
            bool isRightView = false;

            View targetView = FindView(m_Revit.ActiveUIDocument.Document, selectedView);

            if (targetView is View3D)
            {
                //Don't use templates
                if (targetView.IsTemplate == true)
                {
                    MessageBox.Show(
                    "Can't use 3D view template, please select another 3D view",
                    RevitExportResource.MESSAGE_BOX_TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                }
                else
                {
                    isRightView = true;
                }
            }
            else
            {
                MessageBox.Show(
                        "Selected view is not 3D, trying to find default...",
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                // isRightView follows only whether this lookup found anything.
                targetView = FindView(m_Revit.ActiveUIDocument.Document, "{3D}");
                isRightView = targetView != null;
                if (targetView == null)
                {
                    MessageBox.Show(
                        "There is no default 3D view in the project",
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            if (isRightView == true)
			{
                // Any exception Revit raises while switching the active view is caught and
                // reported, and the previous view stays active.
                try
                {
                    m_commandData.Application.ActiveUIDocument.ActiveView = targetView;
                }

                catch (Exception)
                {
                    MessageBox.Show(
                        "Please select another 3D view",
                        RevitExportResource.MESSAGE_BOX_TITLE,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }    
        }
        

        /// <summary>
        /// Returns the first element of any view type whose Name matches exactly (case-sensitive),
        /// or null if none does. When names repeat, collector order decides which one is returned.
        /// </summary>
        private View FindView(Document doc, String activeViewName)
        {
            FilteredElementCollector _collector = new FilteredElementCollector(doc);
            _collector.OfClass(typeof(View));
            IEnumerable<Element> foundView = _collector.ToList().Where(view => view.Name == activeViewName);


            if (foundView.Count() > 0)
            {
                return foundView.First() as View;
            }
            
           
            return null;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose call, never during
            // finalization.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RevitExportForm));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.cbIncludeLinked = new System.Windows.Forms.CheckBox();
            this.cboxViews = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSave
            // 
            resources.ApplyResources(this.btnSave, "btnSave");
            this.btnSave.Name = "btnSave";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // cbIncludeLinked
            // 
            resources.ApplyResources(this.cbIncludeLinked, "cbIncludeLinked");
            this.cbIncludeLinked.Name = "cbIncludeLinked";
            this.cbIncludeLinked.UseVisualStyleBackColor = true;
            this.cbIncludeLinked.CheckedChanged += new System.EventHandler(this.cbIncludeLinked_CheckedChanged);
            // 
            // cboxViews
            // 
            this.cboxViews.FormattingEnabled = true;
            resources.ApplyResources(this.cboxViews, "cboxViews");
            this.cboxViews.Name = "cboxViews";
            this.cboxViews.SelectedIndexChanged += new System.EventHandler(this.cboxViews_SelectedIndexChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // RevitExportForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cboxViews);
            this.Controls.Add(this.cbIncludeLinked);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RevitExportForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Button btnCancel;
        private Button btnSave;
        private CheckBox cbIncludeLinked;
        private ComboBox cboxViews;
        private Label label1;
    }
}
