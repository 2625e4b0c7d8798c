// Example host. It plays the host's part with the host stand-in (stubs/RevitAPI): it opens a model in a
// session, shows a main window, reads the add-in manifest (Bribenia.addin) beside the add-in's assembly,
// creates the command the manifest names and runs it with the session, as the host does when the user
// clicks the add-in's button. Usage: BribeniaHost [path-of-a-model.rvt]
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BribeniaHost;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        string ruta = args.Length > 0 ? Path.GetFullPath(args[0]) : "";
        var session = new Autodesk.Revit.ApplicationServices.Application();
        var model = new Document(session, ruta.Length > 0 ? Path.GetFileNameWithoutExtension(ruta) : "Ejemplo", ruta);
        var view = model.Add(new View3D { Name = "{3D}" });
        session.ActiveUIDocument = new UIDocument(model, view);
        var uiApp = new UIApplication(session);

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var main = new Window { Title = "Host: " + model.Title, Width = 900, Height = 600 };
        main.Loaded += (_, _) =>
        {
            uiApp.MainWindowHandle = new WindowInteropHelper(main).Handle;
            string message = "";
            var result = CreateCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            if (result != Result.Succeeded) MessageBox.Show(main, message, "Bribenia");
        };
        return app.Run(main);
    }

    /// <summary>The command named by the manifest, from the assembly the manifest names.</summary>
    private static IExternalCommand CreateCommand()
    {
        string folder = AppContext.BaseDirectory;
        var addIn = XDocument.Load(Path.Combine(folder, "Bribenia.addin")).Root!.Element("AddIn")!;
        var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly")!.Value));
        var type = assembly.GetType(addIn.Element("FullClassName")!.Value, throwOnError: true)!;
        return (IExternalCommand)Activator.CreateInstance(type)!;
    }
}
