using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel.Activation;

namespace CYNOVIA.T38Termination
{
    public static class T38TerminationDll
    {
        /// <summary>
        /// The native library must be loadable by this file name from the process search path at
        /// the first call.
        /// </summary>
        [DllImport("CYNOVIA.T38Termination.unmanaged.dll")]
        static extern int CreateFaxLibrary(out IFaxLibrary lib);

        /// <summary>
        /// Создает объект библиотеки FaxTermination
        /// </summary>
        /// <returns>Созданный объект библиотеки</returns>
        public static IFaxLibrary CreateFaxLibrary(IFaxLibraryUser libraryUser)
        {
            IFaxLibrary lib;
            // The native return code is ignored, so lib is used as whatever the native call set.
            T38TerminationDll.CreateFaxLibrary(out lib);
            // The library is bound to its user before it is handed to the caller.
            lib.Create(libraryUser);
            return lib;
        }
    }
}
