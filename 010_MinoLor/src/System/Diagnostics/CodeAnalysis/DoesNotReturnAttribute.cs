/*
 * Declares an internal, method-only DoesNotReturn attribute that marks methods which never return
 * normally, for nullable flow analysis.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UI.Builder;
using UnityEngine;

namespace System.Diagnostics.CodeAnalysis
{
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Method,
        Inherited = false
    )]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal sealed class DoesNotReturnAttribute : global::System.Attribute
    {
        public DoesNotReturnAttribute() { }
    }
}
