/*
 * Exception type carrying a message and optional inner cause, thrown for example by the
 * placeholder builders when an index exceeds 9999.
 */
using System;

namespace AdobeSignVaultApp
{
    internal class InformationalException : Exception
    {
        public InformationalException(string message) : base(message) { }
        public InformationalException(string message, Exception inner) : base(message, inner) { }
    }
}
