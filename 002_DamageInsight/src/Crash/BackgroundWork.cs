using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DamageInsight.Crash
{
    /// <summary>
    /// Background work started from the MonoBehaviour.
    ///
    /// In-flight tasks are tracked: at quit we wait a moment for them so that the last
    /// piece of work is not lost.
    /// </summary>
    internal static class BackgroundWork
    {
        /// <summary>Maximum time the game may spend waiting for background work at quit, in
        /// milliseconds.</summary>
        public const int QuitWaitMs = 3000;

        private static readonly List<Task> Running = new List<Task>();
        /// <summary>
        /// Volatile, because tasks on other threads read this flag after the main thread sets it.
        /// </summary>
        private static volatile bool _quitting;
        private static bool _hooked;

        public static bool Quitting => _quitting;

        public static T Track<T>(T task) where T : Task
        {
            // The unlocked flag subscribes the quit handler once, which holds only while Track is
            // called from the Unity main thread.
            if (!_hooked)
            {
                _hooked = true;
                Application.quitting += WaitAtQuit;
            }
            lock (Running)
            {
                // Forget the finished ones, so the list does not grow with every task.
                Running.RemoveAll(t => t.IsCompleted);
                Running.Add(task);
            }
            return task;
        }

        private static void WaitAtQuit()
        {
            _quitting = true;
            Task[] left;
            lock (Running)
            {
                Running.RemoveAll(t => t.IsCompleted);
                // Snapshot under the lock, so tasks added during the wait are not waited on.
                left = Running.ToArray();
            }
            if (left.Length == 0) return;
            try
            {
                // A task that throws must not turn quit into an exception either.
                Task.WaitAll(left, QuitWaitMs);
            }
            catch (Exception)
            {
            }
        }
    }
}
