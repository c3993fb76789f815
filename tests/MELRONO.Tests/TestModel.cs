/*
 * Base class and helpers shared by the tests. Each test instance starts from reset settings, an
 * empty temporary folder and a document named Office whose active view is a 3D view named {3D}.
 * The helpers build elements, run exports or commands and look up parts of the written XML by
 * name. Dialogs answers modal windows from a WinForms timer, so a test can call code that blocks
 * in ShowDialog. Parallel runs are turned off for the assembly because the settings and the
 * open-forms list are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MELRONO.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELRONO.Tests
{
    /// <summary>
    /// Small models built in memory, exported the way the add-in does it.
    /// </summary>
    public abstract class TestModel : IDisposable
    {
        protected readonly Document m_doc;
        protected readonly View3D m_view;
        /// <summary>
        /// A fresh folder per test instance keeps one test's files out of another's empty-folder
        /// checks; xUnit creates one instance per test.
        /// </summary>
        protected readonly string m_dir = Path.Combine(Path.GetTempPath(), "melrono-tests-" + Guid.NewGuid().ToString("N"));

        protected TestModel()
        {
            // Settings.Default is shared static state, so it is reset before each test, and tests
            // that change it rely on this.
            Settings.Default.Reset();
            Directory.CreateDirectory(m_dir);
            m_doc = new Document("Office");
            m_view = m_doc.Add(new View3D { Name = "{3D}" });
            m_doc.ActiveView = m_view;
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        protected static Solid Square(double size, Material material = null)
        {
            XYZ[] loop = { new XYZ(0, 0, 0), new XYZ(size, 0, 0), new XYZ(size, size, 0), new XYZ(0, size, 0) };
            // Faces without a material get InvalidElementId rather than a null id.
            return new Solid(new[] { new Face(loop) { MaterialElementId = material == null ? ElementId.InvalidElementId : material.Id } });
        }

        protected T Add<T>(T element, string category, params GeometryObject[] geometry) where T : Element
        {
            // A null category stays null, which the export files under Other.
            element.Category = category == null ? null : new Category(category);
            element.GeometryObjects.AddRange(geometry);
            return m_doc.Add(element);
        }

        protected UIApplication Open()
        {
            // Each call builds a new Application holding this document, so forms and commands see
            // m_doc as the active document.
            Autodesk.Revit.ApplicationServices.Application app = new Autodesk.Revit.ApplicationServices.Application();
            app.Documents.Insert(m_doc);
            return new UIApplication(app) { ActiveUIDocument = new UIDocument(m_doc) };
        }

        /// <summary>
        /// Exports the active view through DataGenerator to a new file and reads the file back.
        /// </summary>
        protected XElement Export(DataGenerator.GeneratorStatus expected = DataGenerator.GeneratorStatus.SUCCESS, Action<DataGenerator> prepare = null)
        {
            // A new file name per call lets a test export twice into the same folder.
            string path = Path.Combine(m_dir, Guid.NewGuid().ToString("N") + ".sp");
            DataGenerator generator = new DataGenerator(Open().Application, m_doc, m_doc.ActiveView);
            generator.SetBuildResourceTreeOnImport(true);
            // prepare runs after the generator is built and before SaveSPFile, so it can hook into
            // members such as the progress window.
            prepare?.Invoke(generator);
            Assert.Equal(expected, generator.SaveSPFile(path));
            // A missing file gives null, which a cancelled export is expected to produce.
            return File.Exists(path) ? XElement.Load(path) : null;
        }

        protected static Parameter Parameter(string name, StorageType storage, object value, ParameterType type = ParameterType.Text, UnitType unit = UnitType.UT_Undefined)
        {
            return new Parameter(new Definition(name, type, unit), storage, value);
        }

        protected static IEnumerable<string> Names(XElement entity)
        {
            return entity.Elements("Entity").Select(e => (string)e.Attribute("name"));
        }

        /// <summary>
        /// The entity reached from the root through the named children.
        /// </summary>
        protected static XElement Entity(XElement file, params string[] names)
        {
            XElement e = file.Element("Entities");
            foreach (string name in names)
            {
                // Single throws when no child or more than one child has the name, so each lookup
                // also asserts that names are unique at that level.
                e = e.Elements("Entity").Single(x => (string)x.Attribute("name") == name);
            }
            return e;
        }

        /// <summary>
        /// The library entity an element's include refers to.
        /// </summary>
        protected static XElement Included(XElement file, XElement entity)
        {
            string number = (string)entity.Element("Include").Attribute("ref");
            // The include's ref is matched against the number attribute of the library entities,
            // again requiring exactly one match.
            return file.Element("IncludeLibrary").Elements("Entity").Single(x => (string)x.Attribute("number") == number);
        }

        protected static string Field(XElement entity, string name)
        {
            return (string)entity.Elements("UserField").Single(f => (string)f.Attribute("name") == name).Attribute("value");
        }

        protected static float[] Numbers(string text)
        {
            // InvariantCulture makes 0.2 parse the same way under a culture that uses a decimal
            // comma.
            return text.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        protected static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Types the path into the save dialog and saves.
        /// </summary>
        protected static void AnswerSave(Form dialog, string path)
        {
            // The exact type check skips ComboBox subclasses, and the DropDown style picks the
            // editable box, so exactly one control, the file name box, must match.
            Descendants(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        private static IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control control)
        {
            return control.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        protected static string RunCommand(Autodesk.Revit.UI.IExternalCommand command, UIApplication ui)
        {
            string message = "";
            // Any result other than Succeeded fails the test, so a command the user cancelled must
            // still report Succeeded to pass through here.
            Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            return message;
        }
    }

    /// <summary>
    /// Answers the modal dialogs a test opens, from their own message loop: each step answers the
    /// next one; any other dialog is recorded and closed, so that no test waits for a person.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread and keeps ticking inside any modal loop, which
        /// lets it reach a dialog while ShowDialog blocks the test.
        /// </summary>
        private readonly Timer m_timer = new Timer { Interval = 50 };
        private readonly Queue<Action<Form>> m_steps;
        private readonly HashSet<Form> m_answered = new HashSet<Form>();
        public readonly List<string> Unexpected = new List<string>();

        public Dialogs(params Action<Form>[] steps)
        {
            m_steps = new Queue<Action<Form>>(steps);
            // The step runs after the tick, so that a dialog it opens is answered by later ticks.
            m_timer.Tick += (sender, e) =>
            {
                // The last visible modal form in Application.OpenForms that is not yet answered is
                // picked. HashSet.Add returns false for a form already recorded, so no form is
                // answered twice.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && m_answered.Add(f));
                if (form != null)
                {
                    form.BeginInvoke((MethodInvoker)(() => Answer(form)));
                }
            };
            m_timer.Start();
        }

        private void Answer(Form form)
        {
            try
            {
                if (m_steps.Count == 0)
                {
                    // A window for which no step remains counts as unexpected and is closed by the
                    // catch below.
                    throw new InvalidOperationException("no step left");
                }
                m_steps.Dequeue()(form);
            }
            catch (Exception ex)
            {
                Unexpected.Add(form.GetType().Name + " '" + form.Text + "': " + ex.Message);
                form.Close();
            }
        }

        public void Dispose()
        {
            m_timer.Dispose();
            // Disposing fails the test if a step threw, if a window came with no step left, or if
            // a step was left because its window never opened.
            Assert.Empty(Unexpected);
            Assert.Empty(m_steps);
        }
    }
}
