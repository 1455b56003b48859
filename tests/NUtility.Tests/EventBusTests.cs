/*
 * Tests how the event bus handles listeners, along with two small helpers: the schedule helper
 * factory and the search result's text. DispatchProxy supplies interface implementations that
 * answer every call with the string Plugin, so no real plugin is needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace NUtility.Tests
{
    public class EventBusTests
    {
        class Listener : IEventNotification
        {
            public List<string> Events = new List<string>();
            public bool Throws;

            public void Notify(string eventName, object eventArg)
            {
                Events.Add(eventName + ":" + eventArg);
                if (Throws)
                    throw new InvalidOperationException("listener failed");
            }
        }

        [Fact]
        public void ListenersGetTheirEventsAndAThrowingOneDoesNotStopTheRest()
        {
            EventBus bus = EventBus.GetInstance();
            Listener failing = new Listener { Throws = true };
            Listener global = new Listener();
            Listener client = new Listener();
            bus.AddListener(failing);
            bus.AddListener(global);
            // Adding the same listener twice still delivers each event only once.
            bus.AddListener(global);
            // A listener registered under a client key gets only NotifyClient calls for that key,
            // and no global Notify calls.
            bus.AddListener("sid", client);
            try
            {
                bus.Notify("Started", 1);
                bus.NotifyClient("sid", "Hello");
                bus.NotifyClient("unknown", "Lost");
                bus.UnregisterClient("sid");
                bus.NotifyClient("sid", "Gone");
                bus.RemoveListener(global);
                // The failing listener keeps receiving events even though it threw before.
                bus.Notify("Stopped");
            }
            finally
            {
                bus.RemoveListener(failing);
                bus.RemoveListener(global);
            }
            // Notify called with only a name passes an argument that prints as empty.
            Assert.Equal(new[] { "Started:1", "Stopped:" }, failing.Events);
            Assert.Equal(new[] { "Started:1" }, global.Events);
            Assert.Equal(new[] { "Hello:" }, client.Events);
        }

        public class NamedPlugin : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                return "Plugin";
            }
        }

        [Fact]
        public void FactoryHandsBackTheHelperAndSearchResultsNameTheirPlugin()
        {
            IScheduleHelper helper = DispatchProxy.Create<IScheduleHelper, NamedPlugin>();
            ScheduleHelperFactory.SetScheduleHelper(helper);
            Assert.Same(helper, ScheduleHelperFactory.GetScheduleHelper());
            // The factory is static, so it is reset here to keep other tests unaffected.
            ScheduleHelperFactory.SetScheduleHelper(null);

            MetadataSearchResult result = new MetadataSearchResult(DispatchProxy.Create<IMetadataPlugin, NamedPlugin>(), "Item", null);
            // ToString puts the plugin's name in brackets before the item's text.
            Assert.Equal("[Plugin] Item", result.ToString());
        }
    }
}
