using System;
using HarmonyLib;

namespace DamageInsight.Patches
{
    /// <summary>
    /// Applies one attribute-declared patch class on demand, for the parts that must choose when
    /// (and on which copy) their patches go in; the start leaves those classes out.
    /// </summary>
    public static class PatchRegistry
    {
        /// <summary>What applying one class did.</summary>
        public readonly struct Result
        {
            public Result(int patchedMethods, Exception error)
            {
                PatchedMethods = patchedMethods;
                Error = error;
            }

            /// <summary>How many methods the class patched.</summary>
            public int PatchedMethods { get; }

            /// <summary>Why it failed, or null.</summary>
            public Exception Error { get; }

            /// <summary>No error and at least one method patched.</summary>
            public bool Ok => Error == null && PatchedMethods > 0;
        }

        /// <summary>Patches the class's targets with the given Harmony instance. Never throws: the caller reports a failure.</summary>
        public static Result Apply(Harmony harmony, Type patchClass)
        {
            try
            {
                var patched = harmony.CreateClassProcessor(patchClass).Patch();
                return new Result(patched?.Count ?? 0, null);
            }
            catch (Exception e)
            {
                return new Result(0, e);
            }
        }
    }
}
