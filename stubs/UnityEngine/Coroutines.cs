// Stand-in for Unity's coroutines and yield instructions (Coroutine, WaitForSeconds, WaitForSecondsRealtime, WaitUntil,
// WaitWhile, WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation): not the real engine. A coroutine runs at once
// up to its first yield; the frame loop resumes it after Update (or at the end of the frame for WaitForEndOfFrame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        private object waitingOn;
        private int yieldFrame;
        private float resumeTime;

        private Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            Root = routine;
            MethodName = methodName;
            stack.Push(routine);
        }

        internal IEnumerator Root { get; }

        internal string MethodName { get; }

        internal bool Done { get; private set; }

        /// <summary>
        /// Runs the routine at once even when the owner's GameObject is inactive, unlike Unity,
        /// which logs an error and does not start it; in this stub the next Resume pass then stops
        /// it.
        /// </summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine(owner, routine, methodName);
            owner.coroutines.Add(c);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }

        internal void Stop()
        {
            Done = true;
            owner.coroutines.Remove(this);
            Engine.coroutines.Remove(this);
        }

        // Runs the routine (and the routines it yields) up to the next yield that waits.
        private void Step()
        {
            while (!Done)
            {
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (Done)
                {
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = current;
                yieldFrame = Time.frameCount;
                if (current is WaitForSeconds wait)
                {
                    resumeTime = Time.time + wait.seconds;
                }
                return;
            }
        }

        // Anything but WaitForEndOfFrame waits at least until the next frame.
        private bool Ready(bool endOfFrame)
        {
            if (!(waitingOn is WaitForEndOfFrame) && Time.frameCount <= yieldFrame)
            {
                return false;
            }
            switch (waitingOn)
            {
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.time >= resumeTime;
                case CustomYieldInstruction custom:
                    return !endOfFrame && !custom.keepWaiting;
                case Coroutine other:
                    return !endOfFrame && other.Done;
                case AsyncOperation operation:
                    return !endOfFrame && operation.isDone;
                default:
                    return !endOfFrame;
            }
        }

        // One pass of the frame loop over the running coroutines; those started during the pass wait for the next one.
        internal static void Resume(bool endOfFrame)
        {
            foreach (var c in Engine.coroutines.ToList())
            {
                if (c.Done)
                {
                    continue;
                }
                if (!c.owner || !c.owner.gameObject.activeInHierarchy)
                {
                    c.Stop();
                    continue;
                }
                if (c.Ready(endOfFrame))
                {
                    c.Step();
                }
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                {
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                }
                var wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait)
                {
                    waitUntil = -1f;
                }
                return wait;
            }
        }

        public override void Reset()
        {
            waitUntil = -1f;
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    // An operation that finishes some frames later (scene loads, web requests, asset loads). Whoever runs it calls
    // Finish; isDone may also be overridden by an operation that knows its own state.
    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unlike Unity's AsyncOperation, this stub has no completed event and no
        /// allowSceneActivation, so code must yield the operation or poll isDone; progress here
        /// reaches 1 only through Finish or an overridden isDone, whereas a Unity scene load held
        /// by allowSceneActivation stops at 0.9.
        /// </summary>
        private bool done;

        public virtual bool isDone => done;

        public virtual float progress => isDone ? 1f : progressValue;

        internal float progressValue;

        internal void Finish()
        {
            done = true;
            progressValue = 1f;
        }
    }
}
