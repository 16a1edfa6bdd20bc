// Stand-in for RhinoCommon (Rhino's API): Rhino.Runtime.HostUtils; the console host is never dark.
namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningInDarkMode => false;
    }
}
