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
        static int CreateFaxLibrary(out IFaxLibrary lib)
        {
            // The stand-in of the native library is a managed assembly of the same name.
            object[] args = new object[1];
            int result = (int)System.Reflection.Assembly.Load("CYNOVIA.T38Termination.unmanaged").GetType("CYNOVIA.T38Termination.unmanaged.Exports").GetMethod("CreateFaxLibrary").Invoke(null, args);
            lib = (IFaxLibrary)args[0];
            return result;
        }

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
