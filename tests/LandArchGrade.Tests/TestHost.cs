using App.Contours;
using Rhino;
using Xunit;

// The document, the plug-in and the settings are process-wide, as in Rhino: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandArchGrade.Tests;

/// <summary>Plays the host's part for the tests: one loaded plug-in, a fresh active document per test.</summary>
static class TestHost
{
    /// <summary>
    /// Lazy, so the plug-in is loaded once per process, by the first test that asks for a document.
    /// </summary>
    static readonly Lazy<LandArchGradePlugin> s_plugin = new(() =>
    {
        var plugin = new LandArchGradePlugin();
        plugin.Load(out _);
        return plugin;
    });

    public static RhinoDoc NewDocument()
    {
        // Closing the previous active document gives each test a fresh one. There is none before
        // the first test.
        RhinoDoc.ActiveDoc?.Close();
        var doc = RhinoDoc.Create(null);
        _ = s_plugin.Value;
        // The feature manager is a singleton, pointed here at the new document.
        TerrainFeatureManager.Instance.LoadDocument(doc);
        return doc;
    }

    /// <summary>Answers the next prompts of the command line (and of the file dialogs) with these lines.</summary>
    public static void Answer(params string[] lines)
    {
        // The trailing newline ends the last answer as well.
        var reader = new StringReader(string.Join("\n", lines) + "\n");
        // The command line and Console share one reader, so the answers are used in order
        // whichever side prompts.
        CommandLine.In = reader;
        Console.SetIn(reader);
    }

    /// <summary>Runs the host's Idle handlers, as the host does while it waits for input.</summary>
    public static void Idle() => RhinoApp.RaiseIdle();
}
