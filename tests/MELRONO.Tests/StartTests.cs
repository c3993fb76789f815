/*
 * Checks the export end to end in three ways. Revit.Program.Main runs the Export command on a
 * sample model file, ExportCommand runs on an in-memory model, and the export form's SaveFile is
 * called directly. Each time the save dialog is answered with a path in the test folder, and the
 * written file is then read back or checked for absence.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using MELRONO.Properties;
using System.Xml.Linq;
using Xunit;

namespace MELRONO.Tests
{
    /// <summary>
    /// The commands as the host starts them: the sample model, the manifest, the command.
    /// </summary>
    public class StartTests : TestModel
    {
        /// <summary>
        /// The sample model is read from the test output folder, so it must be present there when
        /// the tests run.
        /// </summary>
        private static readonly string s_sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.xml");

        [Fact]
        public void ExportCommandWritesTheSampleModelToTheChosenFile()
        {
            string path = Path.Combine(m_dir, "house.sp");
            // Resource tree off and resource type index 2 are expected back as buildResourceTree
            // false and RESOURCE_TYPE_MATERIAL in the Settings element, and Main is expected to
            // return 0.
            Settings.Default.s_createResourcesFrom3D = false;
            Settings.Default.s_comboResourceTypeSelectedIndex = 2;
            using (new Dialogs(save => AnswerSave(save, path)))
            {
                Assert.Equal(0, Revit.Program.Main(new[] { s_sample, "Export" }));
            }
            XElement file = XElement.Load(path);
            // The top-level children without a Workspace are the master and linked model entities.
            // The rooms are found through their Workspace elements, and WorkspaceMaterial is
            // expected as pure blue 0 0 1.
            Assert.Equal(new[] { "Sample House - master", "Structure Link - linked" },
                Entity(file, "Sample House").Elements("Entity").Where(e => e.Element("Workspace") == null).Select(e => (string)e.Attribute("name")));
            Assert.Equal(new[] { "Living Room", "Plant Room" },
                file.Descendants("Workspace").Select(w => (string)w.Parent.Attribute("name")));
            Assert.Equal("false", (string)file.Element("Settings").Attribute("buildResourceTree"));
            Assert.Equal("RESOURCE_TYPE_MATERIAL", (string)file.Element("Settings").Attribute("defaultResourceType"));
            Assert.Equal("0 0 1", (string)file.Element("WorkspaceMaterial").Attribute("diffuse"));
        }

        [Fact]
        public void AStoredResourceTypeThatIsNotDefinedFallsBackToOther()
        {
            // A stored index of 7 is expected to produce RESOURCE_TYPE_OTHER. With
            // createResourcesFrom3D left at its reset value, buildResourceTree comes out true.
            Settings.Default.s_comboResourceTypeSelectedIndex = 7;
            Add(new Autodesk.Revit.DB.Element { Name = "Wall 1" }, "Walls", Square(1));
            string path = Path.Combine(m_dir, "office.sp");
            using (new Dialogs(save => AnswerSave(save, path)))
            {
                RunCommand(new ExportCommand(), Open());
            }
            XElement settings = XElement.Load(path).Element("Settings");
            Assert.Equal("true", (string)settings.Attribute("buildResourceTree"));
            Assert.Equal("RESOURCE_TYPE_OTHER", (string)settings.Attribute("defaultResourceType"));
        }

        [Fact]
        public void SaveFileReportsOkOnlyWhenTheFileIsSaved()
        {
            Add(new Autodesk.Revit.DB.Element { Name = "Wall 1" }, "Walls", Square(1));
            UIApplication ui = Open();
            RevitExportForm form = new RevitExportForm(ui, new ExternalCommandData(ui));
            using (new Dialogs(save => AnswerSave(save, Path.Combine(m_dir, "office.sp"))))
            {
                Assert.Equal(DialogResult.OK, form.SaveFile());
            }

            // Without a 3D view the export fails: the error and the failure are shown, and the file
            // it had claimed is released and removed.
            File.Delete(Path.Combine(m_dir, "office.sp"));
            // Because office.sp was deleted just above, the final empty-folder check concerns
            // plan.sp alone. The form must also keep Cancel as its own DialogResult, besides
            // returning it.
            m_doc.ActiveView = m_doc.Add(new Autodesk.Revit.DB.ViewPlan { Name = "Level 1" });
            form = new RevitExportForm(ui, new ExternalCommandData(ui));
            using (new Dialogs(save => AnswerSave(save, Path.Combine(m_dir, "plan.sp")), error => error.Close(), failed => failed.Close()))
            {
                Assert.Equal(DialogResult.Cancel, form.SaveFile());
            }
            Assert.Equal(DialogResult.Cancel, form.DialogResult);
            Assert.Empty(Directory.GetFiles(m_dir));
        }
    }
}
