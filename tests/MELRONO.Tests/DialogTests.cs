using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MELRONO.Properties;
using Xunit;

namespace MELRONO.Tests
{
    public class DialogTests : TestModel
    {
        [Fact]
        public void ExportDialogListsThe3DViewsAndActivatesThe3DView()
        {
            View3D south = m_doc.Add(new View3D { Name = "South" });
            m_doc.Add(new ViewPlan { Name = "Level 1" });
            m_doc.ActiveView = south;
            object[] items = null;
            object selected = null;
            using (new Dialogs(form =>
            {
                ComboBox views = Control<ComboBox>(form, "cboxViews");
                items = views.Items.Cast<object>().ToArray();
                selected = views.SelectedItem;
                Control<Button>(form, "btnCancel").PerformClick();
            }))
            {
                RunCommand(new ExportDialogCommand(), Open());
            }
            Assert.Equal(new object[] { "{3D}", "South" }, items);
            Assert.Equal("{3D}", selected);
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
                Control<ListBox>(form, "lb_stringsToMatch").SelectedIndex = 0;
                Assert.Equal("Mark", input.Text);
                Control<Button>(form, "buttonRemove").PerformClick();
                Control<ComboBox>(form, "comboResourceType").SelectedIndex = 2;
                Control<Button>(form, "buttonClose").PerformClick();
            }))
            {
                RunCommand(new ExportSettingsCommand(), Open());
            }
            Settings.Default.Reload();
            Assert.True(Settings.Default.s_createViewpoints);
            Assert.True(Settings.Default.s_onlyMatchingUserFields);
            Assert.Equal(new object[] { "Area" }, Settings.Default.s_stringsToMatch.Cast<object>());
            Assert.Equal(2, Settings.Default.s_comboResourceTypeSelectedIndex);

            object[] shown = null;
            using (new Dialogs(form =>
            {
                shown = Control<ListBox>(form, "lb_stringsToMatch").Items.Cast<object>().ToArray();
                Control<Button>(form, "buttonSetDefaults").PerformClick();
                form.Close();
            }, message => message.Close()))
            {
                RunCommand(new ExportSettingsCommand(), Open());
            }
            Assert.Equal(new object[] { "Area" }, shown);
            Settings.Default.Reload();
            Assert.False(Settings.Default.s_createViewpoints);
            Assert.Empty(Settings.Default.s_stringsToMatch);
            Assert.Equal(0, Settings.Default.s_comboResourceTypeSelectedIndex);
        }

        [Fact]
        public void CancellingTheLevelSelectionStopsTheExportBeforeTheSaveDialog()
        {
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
            Assert.Equal(new object[] { "Ground", "Roof" }, levels);
        }
    }
}
