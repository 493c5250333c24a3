using System;

namespace DuckEmulator.Security
{
    class SecurityException : Exception
    {
        /// <summary>
        /// Carries a message only, with no inner exception.
        /// </summary>
        internal SecurityException(string message)
            : base(message)
        {
        }
    }
}
