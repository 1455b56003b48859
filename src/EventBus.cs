/*
 * Routes named events, with an optional argument, to registered IEventNotification listeners
 * through one shared instance returned by GetInstance. Listeners are held either in a global list,
 * which Notify reaches, or in per-client lists keyed by a session id string, which only
 * NotifyClient for that id reaches. Each dispatch walks a snapshot of the list, so a listener may
 * add or remove listeners while it is being notified. An exception from one listener is logged and
 * the remaining listeners still run. UnregisterClient discards a client's whole list at once.
 */
using System;
using System.Collections.Generic;

namespace NUtility
{
    public class EventBus
    {
        /// <summary>
        /// Created once when the type is initialised; the private constructor keeps every caller on
        /// this instance.
        /// </summary>
        static EventBus singleton = new EventBus();

        private List<IEventNotification> listeners = new List<IEventNotification>();

        private Dictionary<string, List<IEventNotification>> uiClientListeners = new Dictionary<string, List<IEventNotification>>();

        private EventBus()
        {
        }

        public static EventBus GetInstance()
        {
            return singleton;
        }

        public void AddListener(IEventNotification listener)
        {
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(IEventNotification listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        public void RemoveListener(string sid, IEventNotification listener)
        {
            if (uiClientListeners.ContainsKey(sid) && uiClientListeners[sid].Contains(listener))
            {
                uiClientListeners[sid].Remove(listener);
            }
        }

        /// <summary>
        /// Creates the client's list on its first registration; registering the same listener twice
        /// for one sid keeps a single entry.
        /// </summary>
        public void AddListener(string sid, IEventNotification listener)
        {
            if (!uiClientListeners.ContainsKey(sid))
            {
                uiClientListeners[sid] = new List<IEventNotification>();
            }
            if (!uiClientListeners[sid].Contains(listener))
            {
                uiClientListeners[sid].Add(listener);
            }
        }

        public void Notify(string eventName, object eventArg)
        {
            // Copying first means a listener that calls AddListener or RemoveListener during its
            // own Notify does not change the list being enumerated.
            List<IEventNotification> listenersCopy = new List<IEventNotification>();
            listenersCopy.AddRange(listeners);
            foreach (IEventNotification n in listenersCopy)
            {
                try
                {
                    n.Notify(eventName, eventArg);
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error in Notify(): " + e.ToString());
                }
            }
        }

        public void Notify(string eventName)
        {
            Notify(eventName, null);
        }

        public void NotifyClient(string sid, string eventName, object eventArg)
        {
            // An unknown or unregistered sid is silently ignored, so events for clients that have
            // gone are dropped.
            if (uiClientListeners.ContainsKey(sid))
            {
                List<IEventNotification> uiClientListenersCopy = new List<IEventNotification>();
                uiClientListenersCopy.AddRange(uiClientListeners[sid]);
                foreach (IEventNotification n in uiClientListenersCopy)
                {
                    try
                    {
                        n.Notify(eventName, eventArg);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error in client Notify(): " + e.ToString());
                    }
                }
            }
        }

        public void NotifyClient(string sid, string eventName)
        {
            NotifyClient(sid, eventName, null);
        }

        public void UnregisterClient(string sid)
        {
            if (uiClientListeners.ContainsKey(sid))
            {
                uiClientListeners.Remove(sid);
            }
        }
    }
}
