// Stand-in for the board framework's Microsoft.SPOT.Hardware.NativeEventDispatcher: a driver's
// interrupts, which the firmware stand-in raises, reach the handlers of every dispatcher of that driver.
using System;
using System.Collections.Generic;

namespace Microsoft.SPOT.Hardware
{
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);

    public class NativeEventDispatcher : IDisposable
    {
        private static readonly List<NativeEventDispatcher> dispatchers = new List<NativeEventDispatcher>();

        private readonly string _driverName;

        public event NativeEventHandler OnInterrupt;

        public NativeEventDispatcher(string strDriverName, ulong drvData)
        {
            _driverName = strDriverName;
            lock (dispatchers) dispatchers.Add(this);
        }

        public virtual void Dispose()
        {
            lock (dispatchers) dispatchers.Remove(this);
        }

        /// <summary>
        /// Delivers one interrupt of the named driver to the OnInterrupt handlers of its dispatchers,
        /// on the calling thread, stamped with the current time.
        /// </summary>
        internal static void Raise(string driverName, uint data1, uint data2)
        {
            NativeEventDispatcher[] targets;
            lock (dispatchers) targets = dispatchers.FindAll(d => d._driverName == driverName).ToArray();
            DateTime now = DateTime.Now;
            foreach (NativeEventDispatcher dispatcher in targets)
            {
                NativeEventHandler handler = dispatcher.OnInterrupt;
                if (handler != null) handler(data1, data2, now);
            }
        }
    }
}
