using System;

namespace CYNOVIA
{
    /// <summary>
    /// The end of a CSV file was reached: there is no next line to read.
    /// </summary>
    public class CsvEofException : Exception
    {
        public CsvEofException(string fileName)
            : base(string.Format("end of CSV file '{0}'", fileName))
        {
        }
    }
}
