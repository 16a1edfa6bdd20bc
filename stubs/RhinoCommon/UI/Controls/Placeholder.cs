// Stand-in for RhinoCommon (Rhino's API): the namespace Rhino.UI.Controls, imported by the plug-in but
// with nothing used from it; a namespace exists in an assembly only with a type in it.
namespace Rhino.UI.Controls
{
    public abstract class CollapsibleSectionHolder { }
}
