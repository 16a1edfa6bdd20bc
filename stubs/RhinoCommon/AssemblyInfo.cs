// Stand-in for RhinoCommon (Rhino's API): lets the host program (stubs/Rhino) and the tests drive
// the document, the command line and the panels through internal members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Rhino")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LandArchGrade.Tests")]
