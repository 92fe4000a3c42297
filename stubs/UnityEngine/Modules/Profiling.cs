// Stand-in for Unity's UnityEngine.Profiling (Profiler): not the real engine. Memory figures are the .NET runtime's.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // The managed heap in use, in bytes.
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
