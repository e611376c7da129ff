/*
 * Declares a data-free marker attribute that only classes and structs can carry.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class JSONResponse : Attribute
    {
        public JSONResponse() : base()
        { }
    }
}
