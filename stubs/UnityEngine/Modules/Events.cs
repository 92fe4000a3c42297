// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction): not the real engine. Listeners are kept in lists
// and called in order by Invoke; persistent listeners (the ones a scene file would set) are added by the game's
// stand-in with AddPersistentListener.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        [NonSerialized]
        private readonly List<Delegate> persistentCalls = new List<Delegate>();

        [NonSerialized]
        private readonly List<Delegate> calls = new List<Delegate>();

        public int GetPersistentEventCount() => persistentCalls.Count;

        public Object GetPersistentTarget(int index) => persistentCalls[index].Target as Object;

        public void RemoveAllListeners() => calls.Clear();

        protected void AddPersistentCall(Delegate call) => persistentCalls.Add(call);

        protected void AddCall(Delegate call) => calls.Add(call);

        protected void RemoveCall(Delegate call) => calls.Remove(call);

        // Persistent listeners first, then the ones added at run time, as in Unity.
        protected IEnumerable<Delegate> Calls()
        {
            foreach (var call in persistentCalls.ToArray())
            {
                yield return call;
            }
            foreach (var call in calls.ToArray())
            {
                yield return call;
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);

        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void AddPersistentListener(UnityAction call) => AddPersistentCall(call);

        public void Invoke()
        {
            foreach (UnityAction call in Calls())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls())
            {
                call(arg0);
            }
        }
    }
}
