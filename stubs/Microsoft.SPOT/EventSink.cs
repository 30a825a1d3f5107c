// Stand-in for the board framework's Microsoft.SPOT event sink: an event that the firmware stand-in
// posts goes to the processor registered for its category, and the event it makes to the listener.
using System;
using System.Collections.Generic;

namespace Microsoft.SPOT
{
    public enum EventCategory
    {
        Unknown = 0,
        Network = 5,
    }

    public class BaseEvent
    {
    }

    public interface IEventProcessor
    {
        BaseEvent ProcessEvent(uint data1, uint data2, DateTime time);
    }

    public interface IEventListener
    {
        void InitializeForEventSource();
        bool OnEvent(BaseEvent ev);
    }

    public static class EventSink
    {
        private static readonly Dictionary<EventCategory, IEventProcessor> processors = new Dictionary<EventCategory, IEventProcessor>();
        private static readonly Dictionary<EventCategory, IEventListener> listeners = new Dictionary<EventCategory, IEventListener>();

        public static void AddEventProcessor(EventCategory eventCategory, IEventProcessor eventProcessor)
        {
            lock (processors) processors[eventCategory] = eventProcessor;
        }

        public static void AddEventListener(EventCategory eventCategory, IEventListener eventListener)
        {
            eventListener.InitializeForEventSource();
            lock (processors) listeners[eventCategory] = eventListener;
        }

        /// <summary>
        /// Posts one event of the category, on the calling thread: the processor turns it into an
        /// event object, which the listener then gets. An event with no processor is dropped.
        /// </summary>
        internal static void Post(EventCategory category, uint data1, uint data2)
        {
            IEventProcessor processor;
            IEventListener listener;
            lock (processors)
            {
                processors.TryGetValue(category, out processor);
                listeners.TryGetValue(category, out listener);
            }
            if (processor == null) return;
            BaseEvent ev = processor.ProcessEvent(data1, data2, DateTime.Now);
            if (ev != null && listener != null) listener.OnEvent(ev);
        }
    }
}
