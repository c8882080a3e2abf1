/*
 * Declares an internal attribute, usable once per module, that keeps its constructor's integer in
 * a read-only Version property.
 */
using System;

namespace System.Runtime.CompilerServices
{
#pragma warning disable CS1591 // no documentation for attributes

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version) => Version = version;
        public int Version { get; }
    }
}
