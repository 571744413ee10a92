/*
 * Runs the add-in's commands through Host the same way the example does, and checks their Result,
 * the message they return and the dialog text they write to the console.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using VerticalHostPlacer.Example;

namespace VerticalHostPlacer.Tests;

/// <summary>The commands, loaded from the manifest and run as the example runs them.</summary>
public class CommandTests
{
    private readonly SampleModel model = new();
    /// <summary>
    /// The commands are loaded from the manifest beside the test binaries and looked up by their
    /// names.
    /// </summary>
    private readonly Dictionary<string, IExternalCommand> commands =
        Host.LoadCommands(Path.Combine(AppContext.BaseDirectory, "VerticalHostPlacer.addin"));

    /// <summary>
    /// The optional click is queued before the run, so a run without one meets Esc at its first
    /// PickObject. The console is swapped for a StringWriter to capture TaskDialog text and is
    /// restored in finally, even when the command throws.
    /// </summary>
    private (Result Result, string Message, string Shown) Run(string command, Reference? click = null)
    {
        if (click != null)
            model.UIDocument.Selection.QueueClick(click);
        var console = Console.Out;
        var shown = new StringWriter();
        Console.SetOut(shown);
        try
        {
            Result result = Host.Run(commands[command], model.UIDocument, out string message);
            return (result, message, shown.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private Reference NearBottomSide() => new(model.Drawing, new XYZ(20, 5.3, 4));

    [Fact]
    public void PlaceOnCadPutsTheSelectedTypeOnAPlaneThroughTheClickedLine()
    {
        model.UIDocument.Selection.SetElementIds([model.Outlet.Id]);
        Assert.Equal(Result.Succeeded, Run("Place on CAD", NearBottomSide()).Result);

        var instance = Assert.Single(model.Document.All<FamilyInstance>());
        var plane = Assert.IsType<ReferencePlane>(instance.Host);
        Assert.Equal("(20, 5, 4) VHP-CAD-001 (10, 5, 0) (0, -1, 0)",
            $"{TestSupport.PointOf(instance)} {plane.Name} {plane.GetPlane().Origin} {plane.GetPlane().Normal}");
    }

    [Fact]
    public void PlaceOnCadCancelsWithNoTypeSelectedOrOnEscAndFailsWithTheCoresMessage()
    {
        // With no type selected, the command cancels and lists the types to select first.
        var unselected = Run("Place on CAD");
        Assert.Equal(Result.Cancelled, unselected.Result);
        Assert.Contains("first:\nOutlet : Duplex", unselected.Shown);

        model.UIDocument.Selection.SetElementIds([model.Outlet.Id]);
        // A type is selected but no click is queued, so PickObject throws
        // OperationCanceledException and the command reports Cancelled.
        Assert.Equal(Result.Cancelled, Run("Place on CAD").Result);
        var far = Run("Place on CAD", new Reference(model.Drawing, new XYZ(100, 100, 4)));
        Assert.Equal(Result.Failed, far.Result);
        Assert.StartsWith("No line found at that click.", far.Message);
        Assert.Empty(model.Document.All<FamilyInstance>());
    }

    [Fact]
    public void BuildHostPlanesReportsThePlanesItMade()
    {
        var (result, _, shown) = Run("Build host planes");
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("5 host planes.", shown);
        Assert.Equal(5, model.Document.All<ReferencePlane>().Count(p => p.Name.StartsWith("VHP-CAD-")));
    }

    [Fact]
    public void CleanUpReportsAndDeletesThePlanesThatHostNothing()
    {
        // Build makes 5 planes and the placement hosts an outlet on VHP-CAD-001, so cleanup should
        // delete the other 4.
        Run("Build host planes");
        model.UIDocument.Selection.SetElementIds([model.Outlet.Id]);
        Run("Place on CAD", NearBottomSide());

        var (result, _, shown) = Run("Clean up");
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("4 unused hosts deleted.", shown);
        Assert.Equal("VHP-CAD-001", Assert.Single(model.Document.All<ReferencePlane>()).Name);
    }
}
