using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace MELRONO.Tests
{
    /// <summary>
    /// The commands as the host starts them: the sample model, the manifest, the command.
    /// </summary>
    public class StartTests : TestModel
    {
        private static readonly string s_sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.xml");

        [Fact]
        public void ExportCommandWritesTheSampleModelToTheChosenFile()
        {
            string path = Path.Combine(m_dir, "house.sp");
            using (new Dialogs(save => AnswerSave(save, path)))
            {
                Assert.Equal(0, Revit.Program.Main(new[] { s_sample, "Export" }));
            }
            XElement file = XElement.Load(path);
            Assert.Equal(new[] { "Sample House - master", "Structure Link - linked" },
                Entity(file, "Sample House").Elements("Entity").Where(e => e.Element("Workspace") == null).Select(e => (string)e.Attribute("name")));
            Assert.Equal(new[] { "Living Room", "Plant Room" },
                file.Descendants("Workspace").Select(w => (string)w.Parent.Attribute("name")));
        }
    }
}
