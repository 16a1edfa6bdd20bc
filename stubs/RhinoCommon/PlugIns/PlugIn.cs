// Stand-in for RhinoCommon (Rhino's API): Rhino.PlugIns.PlugIn, the base of a plug-in's main class; the
// host creates it and calls OnLoad after loading the assembly, and OnShutdown when it exits.
namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 0, ErrorShowDialog = 1, ErrorNoDialog = 2 }

    public abstract class PlugIn
    {
        protected PlugIn() { }

        public Guid Id => GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = "";
            return OnLoad(ref errorMessage);
        }

        internal void Shutdown() => OnShutdown();
    }
}
