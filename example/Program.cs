// Plays Revit's part, on the Revit API stand-in: reads the add-in's manifest, creates its commands and runs them on
// the sample model the way a user would, with the user's selection and clicks scripted.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using VerticalHostPlacer.Example;

var model = new SampleModel();
var commands = Host.LoadCommands(Path.Combine(AppContext.BaseDirectory, "VerticalHostPlacer.addin"));
var selection = model.UIDocument.Selection;

Run("Build host planes");
selection.SetElementIds([model.Outlet.Id]);
Run("Place on CAD", new Reference(model.Drawing, new XYZ(20, 5.3, 4)));
Run("Place on CAD", new Reference(model.Link, new XYZ(50.2, 6, 4), model.LinkedDrawing));
Run("Place on CAD", new Reference(model.Drawing, new XYZ(100, 100, 4)));
selection.SetElementIds([]);
Run("Place on CAD");
Run("Clean up");

void Run(string command, Reference? click = null)
{
    Console.WriteLine($"== {command}{(click == null ? "" : $", click at {click.GlobalPoint}")}");
    if (click != null)
        selection.QueueClick(click);
    Result result = Host.Run(commands[command], model.UIDocument, out string message);
    Console.WriteLine($"Result: {result}{(message.Length > 0 ? $" ({message})" : "")}");
    foreach (var plane in new FilteredElementCollector(model.Document).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
        .Where(p => p.Name.StartsWith("VHP-CAD")))
        Console.WriteLine($"  Reference plane {plane.Name}: origin {plane.GetPlane().Origin}, normal {plane.GetPlane().Normal}");
    foreach (var instance in new FilteredElementCollector(model.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        Console.WriteLine($"  {instance.Symbol.Family.Name} : {instance.Symbol.Name} at {((LocationPoint)instance.Location).Point} along {instance.HandOrientation}, host {instance.Host.Name}");
}

/// <summary>What Revit does with an add-in: loads the commands that its manifest names, and runs one.</summary>
public static class Host
{
    public static Dictionary<string, IExternalCommand> LoadCommands(string manifest) => XDocument.Load(manifest)
        .Descendants("AddIn")
        .ToDictionary(
            addIn => (string)addIn.Element("Text")!,
            addIn => (IExternalCommand)Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest)!, (string)addIn.Element("Assembly")!))
                .CreateInstance((string)addIn.Element("FullClassName")!)!);

    public static Result Run(IExternalCommand command, UIDocument uidoc, out string message)
    {
        message = "";
        return command.Execute(new ExternalCommandData(new UIApplication(uidoc)), ref message, new ElementSet());
    }
}
