/*
 * Exception type whose three constructors pass their arguments straight to the Exception base.
 */
using System;

namespace SylaLor;

[Serializable]
internal class WTFException : Exception
{
    public WTFException(string message) : base(message) { }
    public WTFException() : base() { }
    public WTFException(string message, Exception innerException) : base(message, innerException) { }
}
