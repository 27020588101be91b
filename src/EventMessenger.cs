/*
 * Dispatches named events to callbacks that are stored per event name and keyed by the delegate
 * itself. A one-off callback is removed after the first invocation that reaches it. Dispatch
 * iterates a copy of the callback dictionary, so handlers may register or unregister during it.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class EventMessenger : MonoBehaviour
{
    class CallbackCollection
    {
        /// <summary>
        /// Keyed by delegate, so registering the same delegate twice for one event makes
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<System.Action, SingleCallback> callbacks = new Dictionary<System.Action, SingleCallback>();

        public CallbackCollection()
        {

        }

        /// <summary>
        /// Copies the dictionary but shares the SingleCallback objects.
        /// </summary>
        public CallbackCollection(CallbackCollection input)
        {
            callbacks = new Dictionary<System.Action, SingleCallback>(input.callbacks);
        }

        public void AddCallback(SingleCallback callback)
        {
            callbacks.Add(callback.callbackFunction, callback);
        }
    }

    class SingleCallback
    {
        public System.Action callbackFunction;
        public bool isOneOff;
    }

    Dictionary<string, CallbackCollection> events = new Dictionary<string, CallbackCollection>();

    public void RegisterEvent(string eventName, System.Action callback, bool oneOff = false)
    {
        if (!events.ContainsKey(eventName))
        {
            var callbackCollection = new CallbackCollection();
            events.Add(eventName, callbackCollection);
        }
        var singleCallback = new SingleCallback()
        {
            callbackFunction = callback,
            isOneOff = oneOff
        };

        events[eventName].AddCallback(singleCallback);
    }

    /// <summary>
    /// An unknown event name or callback is ignored.
    /// </summary>
    public void UnregisterEvent(string eventName, System.Action eventCallback)
    {
        if (events.ContainsKey(eventName))
        {
            var callbackCollection = events[eventName];
            if (callbackCollection.callbacks.ContainsKey(eventCallback))
            {
                callbackCollection.callbacks.Remove(eventCallback);
            }
        }
    }

    public void InvokeEvent(string eventName)
    {
        if (events.ContainsKey(eventName))
        {
            List<System.Action> toRemoveCallbackKeys = new List<System.Action>();

            // Iterates a snapshot. Callbacks removed by an earlier handler still run in this pass,
            // and callbacks added during it wait for the next call.
            foreach (var callback in new CallbackCollection(events[eventName]).callbacks)
            {
                callback.Value.callbackFunction.Invoke();
                if (callback.Value.isOneOff)
                {
                    toRemoveCallbackKeys.Add(callback.Value.callbackFunction);
                }
            }
            // One-off removal runs only after all callbacks have run. Removing a key that a
            // handler already unregistered does nothing.
            foreach (var callbackKey in toRemoveCallbackKeys)
            {
                events[eventName].callbacks.Remove(callbackKey);
            }
        }
    }
}
