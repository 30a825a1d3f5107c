/*
 * Event arguments carrying an RS9110 event type, fixed at construction and read-only, plus a
 * public status field that starts at zero.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;


namespace RENVABEX.Premium.Net
{
    internal class RS9110HelperEventArgs : Microsoft.SPOT.EventArgs
    {
        private RS9110EventType _eventType;
        public uint status;

        public RS9110HelperEventArgs(RS9110EventType eventType)
        {
            _eventType = eventType;
            status = 0;
        }

        public RS9110EventType eventType
        {
            get { return _eventType; }
        }
    }


}
