/*
 * Declares an empty, sealed, assembly-internal marker attribute with only a parameterless
 * constructor.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}
