using System;

namespace Renmera.Common
{
    /// <summary>
    /// An exception class containg a code which identifies the particular exception
    /// to allow callers to respond appropriately
    /// </summary>
    public class RenmeraException : System.ApplicationException
    {
        /// <summary>
        /// Stays empty unless the (code, message) constructor is used.
        /// </summary>
        private readonly string _code = "";

        public string Code
        {
            get
            {
                return _code;
            }
        }

        public RenmeraException(string message)
            : base(message) { }

        /// <summary>
        /// Code comes first. Both parameters are strings, so swapped arguments still compile.
        /// </summary>
        public RenmeraException(string code, string message)
            : base(message) { _code = code; }

        public RenmeraException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
