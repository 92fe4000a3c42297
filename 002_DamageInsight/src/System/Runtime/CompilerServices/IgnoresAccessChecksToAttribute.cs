using System;
using System.Runtime.CompilerServices;

// The game's non-public members that the mod reads directly (it is built against the game publicized).
[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Tells the runtime to skip access checks into the named assemblies, so the game's non-public members can be used directly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The runtime reads only the attribute's name and argument, so the constructor needs no
        /// body.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
