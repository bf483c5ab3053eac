namespace CYNOVIA
{
    /// <summary>
    ///     Provides an information about source files of the assembly
    /// </summary>
    public static class CompilationInfo 
    {
        /// <summary>
        ///     Gets a build date of the component
        /// </summary>
        /// <returns> Build date/time</returns>
        public static string GetCompilationDateTimeUtc()
        {
            // The value is a fixed string returned as is and is not computed at run time.
            return "2013-11-16 22:57";
        }
    }
}
