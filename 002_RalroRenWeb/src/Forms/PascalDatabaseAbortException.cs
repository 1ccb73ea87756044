using System;

namespace RalroRen.Web.Forms
{
    /// <summary>
    /// Indicates a captured SQL error from the source Pascal operation. SqlCode and SqlState are provider
    /// and standard SQL status metadata.
    /// </summary>
    public sealed class PascalDatabaseAbortException : Exception
    {
        /// <summary>
        /// The base message is fixed Polish text that never includes the codes, so callers must
        /// read SqlCode and SqlState to tell failures apart.
        /// </summary>
        public PascalDatabaseAbortException(int sqlCode, string sqlState)
            : base("Przechwycony błąd źródłowej operacji SQL; dostępny jest kod dostawcy i SQLSTATE.")
        {
            SqlCode = sqlCode;
            SqlState = sqlState;
        }

        public int SqlCode { get; }
        public string SqlState { get; }
    }
}
