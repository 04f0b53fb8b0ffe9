// Stand-in for the engine's UnityEngine.Events: the callback type and the event that holds listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    // The interop layer exposes the engine delegate as a class that converts from System.Action.
    public sealed class UnityAction
    {
        private readonly Action _action;
        private UnityAction(Action action) { _action = action; }
        public static implicit operator UnityAction(Action action) => new UnityAction(action);
        public void Invoke() => _action();
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call.Invoke(); }
    }
}
