// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction) and the EventSystem part of
// UGUI (UnityEngine.EventSystems): runtime listeners only, and the selected GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Base of the events. Instantiate gives a cloned component a fresh, empty event.</summary>
    public abstract class UnityEventBase
    {
        /// <summary>Runs each listener; one that throws is logged and the others still run.</summary>
        protected static void Call<TDelegate>(List<TDelegate> listeners, Action<TDelegate> call)
        {
            foreach (var l in listeners.ToArray())
            {
                try { call(l); }
                catch (Exception e) { Engine.LogException(e); }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public UnityEvent() { }
        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() => Call(_listeners, l => l());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0) => Call(_listeners, l => l(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>The last enabled EventSystem is <see cref="current"/>; it holds the selection.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _enabled = new List<EventSystem>();
        public static EventSystem current => _enabled.Count > 0 ? _enabled[_enabled.Count - 1] : null;

        [NonSerialized] GameObject _selected;
        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;

        public void SetSelectedGameObject(GameObject selected) => _selected = selected;

        protected virtual void OnEnable() { _enabled.Remove(this); _enabled.Add(this); }
        protected virtual void OnDisable() => _enabled.Remove(this);
    }
}
