// Stand-in for RhinoCommon (Rhino's API): Rhino.Input.GetResult, the outcome of an input getter.
namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Option, Number, Point, Object }
}
