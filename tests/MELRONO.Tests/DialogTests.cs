/*
 * UI tests that drive the add-in's forms through their controls while a Dialogs helper answers
 * each modal window in the order given. Each test builds a small model and runs a command or form.
 * It then checks what the form showed and what it left behind: the active view, the saved file or
 * the stored settings. The Dialogs steps must match the order in which windows open, because an
 * extra or missing window fails the test when the helper is disposed.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MELRONO.Properties;
using System.Xml.Linq;
using Xunit;

namespace MELRONO.Tests
{
    public class DialogTests : TestModel
    {
        [Fact]
        public void ExportDialogActivatesThe3DViewAndSavesIt()
        {
            View3D south = m_doc.Add(new View3D { Name = "South" });
            m_doc.Add(new ViewPlan { Name = "Level 1" });
            Element wall = Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            south.HideElements(new[] { wall.Id });
            m_doc.ActiveView = south;
            string path = Path.Combine(m_dir, "office.sp");
            object[] items = null;
            object selected = null;
            using (new Dialogs(form =>
            {
                ComboBox views = Control<ComboBox>(form, "cboxViews");
                items = views.Items.Cast<object>().ToArray();
                selected = views.SelectedItem;
                Control<Button>(form, "btnSave").PerformClick();
            }, save => AnswerSave(save, path)))
            {
                RunCommand(new ExportDialogCommand(), Open());
            }
            // Only 3D views are listed, and {3D} is preselected even though South was active.
            // After the save the active view is {3D} again.
            Assert.Equal(new object[] { "{3D}", "South" }, items);
            Assert.Equal("{3D}", selected);
            Assert.Same(m_view, m_doc.ActiveView);
            // Wall 1 is hidden in South yet appears in the file, so the export used the selected
            // {3D} view and not the active one.
            Assert.NotNull(Entity(XElement.Load(path), "Office", "Walls", "Walls", "Wall 1"));
        }

        [Fact]
        public void ExportDialogClosesWithCancelWhenTheSaveFails()
        {
            // Renaming the only 3D view and making a plan active leaves no view named {3D}. The
            // four steps answer the export form, the save dialog, an error message and a failure
            // message, in that order, and the form then reports Cancel.
            m_view.Name = "South";
            m_doc.ActiveView = m_doc.Add(new ViewPlan { Name = "Level 1" });
            UIApplication ui = Open();
            RevitExportForm form = new RevitExportForm(ui, new ExternalCommandData(ui));
            using (new Dialogs(dialog => Control<Button>(dialog, "btnSave").PerformClick(),
                save => AnswerSave(save, Path.Combine(m_dir, "office.sp")), error => error.Close(), failed => failed.Close()))
            {
                Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            }
        }

        [Fact]
        public void ExportDialogWarnsOfTemplatesAndLinkedModels()
        {
            // Choosing a template view and ticking the linked-models box each open a warning. The
            // two later steps record the captions in the order the warnings appear, and cancelling
            // must leave the default view active.
            m_doc.Add(new View3D { Name = "Template", IsTemplate = true });
            string[] warnings = new string[2];
            using (new Dialogs(form =>
            {
                Control<ComboBox>(form, "cboxViews").SelectedItem = "Template";
                Control<CheckBox>(form, "cbIncludeLinked").Checked = true;
                Control<Button>(form, "btnCancel").PerformClick();
            }, template => { warnings[0] = template.Text; template.Close(); }, linked => { warnings[1] = linked.Text; linked.Close(); }))
            {
                RunCommand(new ExportDialogCommand(), Open());
            }
            Assert.Equal(new[] { RevitExportResource.MESSAGE_BOX_TITLE, RevitExportResource.MESSAGE_BOX_TITLE }, warnings);
            Assert.Same(m_view, m_doc.ActiveView);
        }

        [Fact]
        public void SettingsPersistAndReset()
        {
            using (new Dialogs(form =>
            {
                Control<CheckBox>(form, "cb_createViewpoints").Checked = true;
                Control<CheckBox>(form, "cb_onlyMatchingUserFields").Checked = true;
                TextBox input = Control<TextBox>(form, "tb_stringInput");
                Button add = Control<Button>(form, "buttonAdd");
                input.Text = "Mark";
                add.PerformClick();
                input.Text = "Area";
                add.PerformClick();
                // Selecting a list entry copies it into the text box, and Remove then deletes the
                // selected Mark, leaving only Area.
                Control<ListBox>(form, "lb_stringsToMatch").SelectedIndex = 0;
                Assert.Equal("Mark", input.Text);
                Control<Button>(form, "buttonRemove").PerformClick();
                Control<ComboBox>(form, "comboResourceType").SelectedIndex = 2;
                Control<Button>(form, "buttonClose").PerformClick();
            }))
            {
                RunCommand(new ExportSettingsCommand(), Open());
            }
            // A fresh Settings instance reads the stored values, so these checks show that the
            // close button persisted them.
            Settings next = new Settings();
            Assert.True(next.s_createViewpoints);
            Assert.True(next.s_onlyMatchingUserFields);
            Assert.Equal(new object[] { "Area" }, next.s_stringsToMatch.Cast<object>());
            Assert.Equal(2, next.s_comboResourceTypeSelectedIndex);

            object[] shown = null;
            using (new Dialogs(form =>
            {
                shown = Control<ListBox>(form, "lb_stringsToMatch").Items.Cast<object>().ToArray();
                // Set Defaults opens a message box from inside this step. The timer keeps ticking
                // in that box's loop, so the second step closes it before PerformClick returns.
                Control<Button>(form, "buttonSetDefaults").PerformClick();
                form.Close();
            }, message => message.Close()))
            {
                RunCommand(new ExportSettingsCommand(), Open());
            }
            Assert.Equal(new object[] { "Area" }, shown);
            next = new Settings();
            Assert.False(next.s_createViewpoints);
            Assert.Empty(next.s_stringsToMatch);
            Assert.Equal(0, next.s_comboResourceTypeSelectedIndex);
        }

        [Fact]
        public void CancellingTheLevelSelectionStopsTheExportBeforeTheSaveDialog()
        {
            // With viewpoints and manual level selection on, the export opens the level selector.
            // Only one step is given, so a save dialog after the cancel would fail the test with
            // no step left.
            Settings.Default.s_createViewpoints = true;
            Settings.Default.s_levelManualSelection = true;
            m_doc.Add(new Level { Name = "Roof", Elevation = 30 });
            m_doc.Add(new Level { Name = "Ground", Elevation = 0 });
            object[] levels = null;
            using (new Dialogs(form =>
            {
                LevelSelectorForm selector = (LevelSelectorForm)form;
                levels = selector.checkedListBoxLevels.Items.Cast<object>().ToArray();
                ((Button)selector.CancelButton).PerformClick();
            }))
            {
                RunCommand(new ExportCommand(), Open());
            }
            // The levels are listed Ground then Roof, although Roof was added first. The command
            // still returns Succeeded after the cancel.
            Assert.Equal(new object[] { "Ground", "Roof" }, levels);
        }

        [Fact]
        public void TheLevelSelectionKeepsTheCheckedLevels()
        {
            Settings.Default.s_createViewpoints = true;
            Settings.Default.s_levelManualSelection = true;
            m_doc.Add(new Level { Name = "Roof", Elevation = 30 });
            m_doc.Add(new Level { Name = "Ground", Elevation = 0 });
            DataGenerator generator = new DataGenerator(Open().Application, m_doc, m_view);
            using (new Dialogs(form =>
            {
                LevelSelectorForm selector = (LevelSelectorForm)form;
                // Index 1 is Roof, given the Ground, Roof order shown above, so only Roof ends up
                // in m_selectedLevels.
                selector.checkedListBoxLevels.SetItemChecked(1, true);
                ((Button)selector.AcceptButton).PerformClick();
            }))
            {
                Assert.Equal(DialogResult.OK, generator.LevelSelector());
            }
            Assert.Equal(new[] { "Roof" }, generator.m_selectedLevels);
        }
    }
}
