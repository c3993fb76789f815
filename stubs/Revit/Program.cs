// Stand-in for the Revit host program: Revit.exe <model file> <command> opens the model, reads the
// add-in manifests beside it as Revit does, and runs the named external command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Revit
{
    public static class Program
    {
        private class AddInCommand
        {
            public string Text;
            public string AssemblyPath;
            public string FullClassName;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            List<AddInCommand> commands = ReadManifests(AppDomain.CurrentDomain.BaseDirectory);
            AddInCommand command = args.Length == 2 ? commands.FirstOrDefault(c => c.Text == args[1] || c.FullClassName == args[1]) : null;
            if (command == null)
            {
                Console.Error.WriteLine("Usage: Revit.exe <model file> <command>");
                Console.Error.WriteLine("Commands: " + string.Join(", ", commands.Select(c => c.Text ?? c.FullClassName)));
                return 2;
            }

            List<Document> documents;
            try
            {
                documents = ModelFile.Load(args[0]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot open the model " + args[0] + ": " + ex.Message);
                return 2;
            }
            Autodesk.Revit.ApplicationServices.Application application = new Autodesk.Revit.ApplicationServices.Application();
            documents.ForEach(d => application.Documents.Insert(d));
            UIApplication uiApplication = new UIApplication(application) { ActiveUIDocument = new UIDocument(documents[0]) };

            string message = "";
            Result result;
            try
            {
                object instance = Assembly.LoadFrom(command.AssemblyPath).CreateInstance(command.FullClassName);
                // The command class's Transaction attribute is never read here, while Revit
                // refuses to run an external command whose class lacks one.
                if (!(instance is IExternalCommand))
                {
                    throw new TypeLoadException(command.FullClassName + " is not an external command in " + command.AssemblyPath + ".");
                }
                result = ((IExternalCommand)instance).Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            }
            catch (Exception ex)
            {
                // Revit reports a command that throws as failed, with the exception's message.
                Console.Error.WriteLine(ex);
                result = Result.Failed;
                message = ex.Message;
            }
            Console.WriteLine("Result: " + result);
            if (!string.IsNullOrEmpty(message))
            {
                Console.WriteLine("Message: " + message);
            }
            // Changes the command made stay in the model whatever it returns, whereas Revit undoes
            // them when a command returns Failed or Cancelled.
            return result == Result.Succeeded ? 0 : 1;
        }

        /// <summary>
        /// The commands of every *.addin manifest in the folder:
        /// &lt;RevitAddIns&gt;&lt;AddIn Type="Command"&gt; with Text, Assembly (relative to the
        /// manifest's folder) and FullClassName.
        /// </summary>
        private static List<AddInCommand> ReadManifests(string folder)
        {
            List<AddInCommand> commands = new List<AddInCommand>();
            foreach (string manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f))
            {
                try
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(manifest);
                    // Only Text, Assembly and FullClassName are read, while Revit also requires
                    // entries such as AddInId and VendorId and rejects an add-in without them.
                    foreach (XmlElement addIn in xml.SelectNodes("/RevitAddIns/AddIn[@Type='Command']"))
                    {
                        string assembly = addIn["Assembly"].InnerText.Trim().Replace('\\', Path.DirectorySeparatorChar);
                        commands.Add(new AddInCommand
                        {
                            Text = addIn["Text"] == null ? null : addIn["Text"].InnerText.Trim(),
                            AssemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), assembly),
                            FullClassName = addIn["FullClassName"].InnerText.Trim()
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Revit skips a manifest it cannot read and says so.
                    Console.Error.WriteLine("Skipped add-in manifest " + manifest + ": " + ex.Message);
                }
            }
            return commands;
        }
    }
}
