/*
 * Routes native interrupt events to managed handlers registered by numeric ID. RegisterEvent and
 * UnregisterEvent store and remove ID-handler pairs in a shared list. The static constructor hooks
 * a native dispatcher whose interrupt handler scans that list and invokes the matching callbacks.
 * All three methods are synchronized on the class, so list changes and dispatch never interleave.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.System
{
    static class InternalEvent
    {
        /// <summary>
        /// Threshold for USB host events. Dispatch treats every ID from 100 upward as one group,
        /// while the other constants here are all below it and are matched exactly.
        /// </summary>
        internal const byte EVENT_USBH_CONNECTED = 100;
        internal const byte EVENT_USBH_DISCONNECTED = 2;
        internal const byte EVENT_USBH_BAD = 3;

        internal const byte EVENT_CAN = 4;
        internal const byte EVENT_RLP = 5;

        class _EventParams
        {
            internal uint ID;
            internal NativeEventHandler CallBack;

            internal _EventParams(uint ID, NativeEventHandler callBack)
            {
                this.ID = ID;
                CallBack = callBack;
            }
            /// <summary>
            /// Equality needs both the same ID and an equal delegate, which lets UnregisterEvent
            /// match a freshly built instance against a stored one.
            /// </summary>
            public override bool Equals(object obj)
            {
                _EventParams another = obj as _EventParams;
                if (another == null)
                {
                    // Types do not match, cannot be equal.
                    return false;
                }
                return ID == another.ID && CallBack == another.CallBack;
            }
            public override int GetHashCode()
            {
                return (int)ID;
            }
        }

        private static NativeEventDispatcher nativeEventDispatcher;
        private static ArrayList eventList;

        /// <summary>
        /// The list is always created, but the native dispatcher is hooked only when the OEM value
        /// differs from 1; otherwise registrations are kept yet never invoked.
        /// </summary>
        static InternalEvent()
        {
            eventList = new ArrayList();

            if (SystemInfo.SystemID.OEM != 1)
            {
                nativeEventDispatcher = new NativeEventDispatcher("RENVABEX_Premium_System_InternalEvent", 0);
                nativeEventDispatcher.OnInterrupt += new NativeEventHandler(nativeEventDispatcher_OnInterrupt);
            }
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private static void nativeEventDispatcher_OnInterrupt(uint eventID, uint data2, DateTime time)
        {
            // IDs below the USB host threshold go only to handlers registered with that exact ID.
            // Every ID at or above it goes to all USB host registrations. The handlers are called
            // from a copy, so one that unregisters itself does not make the next one be skipped.
            ArrayList handlers = (ArrayList)eventList.Clone();
            // Example: eventID 4 reaches only handlers registered with 4, while eventID 101
            // reaches every handler registered with 100 or higher.
            if (eventID < EVENT_USBH_CONNECTED)
            {
                for (int index = 0; index < handlers.Count; index++)
                {
                    _EventParams prms = (_EventParams)handlers[index];
                    if (prms.ID == eventID)
                    { prms.CallBack(eventID, data2, time); }
                }
            }
            else//usbh
            {
                for (int index = 0; index < handlers.Count; index++)
                {
                    _EventParams prms = (_EventParams)handlers[index];
                    if (prms.ID >= EVENT_USBH_CONNECTED)
                    { prms.CallBack(eventID, data2, time); }
                }
            }
        }
        [MethodImplAttribute(MethodImplOptions.Synchronized)]

        public static void RegisterEvent(uint ID, NativeEventHandler handler)
        {
            if (handler != null)
            {
                _EventParams ep = new _EventParams(ID, handler);
                // Duplicates are not checked, so the same pair registered twice fires twice per
                // event; a null handler is silently ignored.
                eventList.Add(ep);
            }
        }
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public static void UnregisterEvent(uint ID, NativeEventHandler handler)
        {
            if (handler != null)
            {
                _EventParams ep = new _EventParams(ID, handler);
                // Remove drops only the first equal entry, so a pair registered twice needs two
                // calls; an unmatched pair changes nothing.
                eventList.Remove(ep);
            }
        }
    }
}
