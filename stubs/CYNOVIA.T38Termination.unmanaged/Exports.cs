// Stand-in for the native library CYNOVIA.T38Termination.unmanaged.dll: its exported entry point
// CreateFaxLibrary, which T38TerminationDll calls by reflection in place of the P/Invoke.

namespace CYNOVIA.T38Termination.unmanaged
{
    public static class Exports
    {
        public static int CreateFaxLibrary(out IFaxLibrary lib)
        {
            lib = new FaxLibrary();
            return 0;
        }
    }
}
