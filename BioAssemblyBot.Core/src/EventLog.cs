/*
 * Keeps recent events in a static FixedSizedQueue created with size 250 and raises EventAdded
 * after each one is queued.
 */
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core
{
    public static class EventLog
    {
        private static readonly FixedSizedQueue<BabEvent> ListOfAllEvents;
        static EventLog()
        {
            ListOfAllEvents = new FixedSizedQueue<BabEvent>(250);
        }

        public delegate void EventAddedDelegate(BabEvent e);
        public static event EventAddedDelegate EventAdded;
        private static FixedSizedQueue<BabEvent> GetEventList()
        {
            return ListOfAllEvents;
        }

        public static void AddEvent(string eventString)
        {
            // Plain text becomes an event of Normal severity.
            AddEvent(new BabEvent(eventString, BabEvent.SeverityLevel.Normal));
        }
        public static void AddEvent(BabEvent e)
        {
            GetEventList().Enqueue(e);
            // Handlers run synchronously on the caller's thread, after the event is already in the
            // queue.
            EventAdded?.Invoke(e);
        }

        public static List<BabEvent> GetAllEvents()
        {
            // Returns a new list, so callers may change it without affecting the queue.
            return GetEventList().ToList();
        }
    }
}
