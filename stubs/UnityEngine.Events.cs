// Stand-in for UnityEngine.Events (UnityEvent and its generic forms) and for the editor's
// UnityEditor.Events.UnityEventTools, with which a scene adds persistent listeners: those are stored as
// an object and a method, so Instantiate re-aims them at the clone's objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>
    /// Unlike Unity's UnityEventBase, this one has no RemoveAllListeners, no
    /// GetPersistentEventCount and no other calls that read or change persistent listeners. There
    /// is also no four-argument UnityEvent beside it.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal class PersistentCall
        {
            public Object target;
            public MethodInfo method;
            public object[] arguments;
        }

        internal List<PersistentCall> _persistentCalls = new List<PersistentCall>();
        readonly List<Delegate> _listeners = new List<Delegate>();

        internal void AddPersistentCall(Delegate call, object[] arguments)
        {
            if (!(call.Target is Object target))
            {
                throw new ArgumentException("A persistent listener calls a method of a scene object");
            }
            _persistentCalls.Add(new PersistentCall { target = target, method = call.Method, arguments = arguments });
        }

        internal UnityEventBase CloneWithPersistentListeners(Func<Object, Object> remap)
        {
            var clone = (UnityEventBase)Activator.CreateInstance(GetType());
            clone._persistentCalls = _persistentCalls
                .Select(c => new PersistentCall { target = remap(c.target), method = c.method, arguments = c.arguments })
                .ToList();
            return clone;
        }

        protected void AddDelegate(Delegate call) => _listeners.Add(call);

        /// <summary>
        /// List.Remove drops only the first equal delegate, so a listener added twice is still
        /// called once after one removal. Unity's RemoveListener drops every registration with that
        /// target and method.
        /// </summary>
        protected void RemoveDelegate(Delegate call) => _listeners.Remove(call);

        /// <summary>
        /// Persistent listeners first, then those added at run time.
        /// </summary>
        protected void InvokeAll(params object[] args)
        {
            foreach (var call in _persistentCalls.ToList())
            {
                if (call.target != null)
                {
                    try
                    {
                        call.method.Invoke(call.target, call.arguments ?? args);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                }
            }
            foreach (var listener in _listeners.ToList())
            {
                Invoke(listener, args);
            }
        }

        protected abstract void Invoke(Delegate listener, object[] args);
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);
        public void Invoke() => InvokeAll();
        protected override void Invoke(Delegate listener, object[] args) => ((UnityAction)listener)();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
        protected override void Invoke(Delegate listener, object[] args) => ((UnityAction<T0>)listener)((T0)args[0]);
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(arg0, arg1);
        protected override void Invoke(Delegate listener, object[] args) => ((UnityAction<T0, T1>)listener)((T0)args[0], (T1)args[1]);
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(arg0, arg1, arg2);
        protected override void Invoke(Delegate listener, object[] args) => ((UnityAction<T0, T1, T2>)listener)((T0)args[0], (T1)args[1], (T2)args[2]);
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    public static class UnityEventTools
    {
        /// <summary>
        /// Unity's UnityEventTools also has three- and four-argument AddPersistentListener
        /// overloads, string, float, object and void versions, and RemovePersistentListener. This
        /// stub has only these five methods.
        /// </summary>
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => unityEvent.AddPersistentCall(call, null);

        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => unityEvent.AddPersistentCall(call, null);

        public static void AddPersistentListener<T0, T1>(UnityEvent<T0, T1> unityEvent, UnityAction<T0, T1> call) => unityEvent.AddPersistentCall(call, null);

        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => unityEvent.AddPersistentCall(call, new object[] { argument });

        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => unityEvent.AddPersistentCall(call, new object[] { argument });
    }
}
