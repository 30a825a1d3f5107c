// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.CAN (001): both channels sit on one bus;
// events reach the CAN class through InternalEvent (event 0x04, data2 = channel | type << 8).
using System;
using System.Collections.Generic;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.Hardware;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_CAN
    {
        private const uint EVENT_CAN = 0x04;
        private const uint DATA_RECEIVED = 0xFF;
        private const int DEFAULT_RECEIVE_BUFFER_SIZE = 128;

        /// <summary>One channel's controller: open while Owner is set.</summary>
        private class Controller
        {
            internal CAN Owner;
            internal uint Bitrate;
            internal int ReceiveBufferSize;
            internal readonly Queue<CAN.Message> Received = new Queue<CAN.Message>();
            internal readonly Queue<CAN.Message> Outbox = new Queue<CAN.Message>();
            internal uint[] ExplicitFilters;
            internal uint[] LowerBounds;
            internal uint[] UpperBounds;
            internal int ReceiveErrors;
            internal int TransmitErrors;

            internal bool Accepts(uint id)
            {
                if (ExplicitFilters == null && LowerBounds == null) return true;
                if (ExplicitFilters != null && Array.IndexOf(ExplicitFilters, id) >= 0) return true;
                for (int i = 0; LowerBounds != null && i < LowerBounds.Length; i++)
                {
                    if (id >= LowerBounds[i] && id <= UpperBounds[i]) return true;
                }
                return false;
            }
        }

        private static readonly Controller[] channels = { new Controller(), new Controller() };

        /// <summary>
        /// The other side: error frames on the bus raise the channel's error counts; past 127 the
        /// channel turns error passive, past 255 transmit errors bus off, and the firmware says so.
        /// </summary>
        public static void ErrorFrames(CAN.Channel channel, int receiveErrors, int transmitErrors)
        {
            List<uint> events = new List<uint>();
            lock (channels)
            {
                Controller controller = channels[(int)channel - 1];
                if (controller.Owner == null) return;
                bool wasPassive = controller.ReceiveErrors > 127 || controller.TransmitErrors > 127;
                bool wasBusOff = controller.TransmitErrors > 255;
                controller.ReceiveErrors += receiveErrors;
                controller.TransmitErrors += transmitErrors;
                if (!wasPassive && (controller.ReceiveErrors > 127 || controller.TransmitErrors > 127))
                    events.Add((uint)channel | (uint)CAN.Error.ErrorPassive << 8);
                if (!wasBusOff && controller.TransmitErrors > 255)
                    events.Add((uint)channel | (uint)CAN.Error.BusOff << 8);
            }
            Raise(events);
        }

        /// <summary>Outside the firmware's lock, as the handlers call back into it.</summary>
        private static void Raise(List<uint> events)
        {
            foreach (uint data2 in events)
            {
                NativeEventDispatcher.Raise("RENVABEX_Premium_System_InternalEvent", EVENT_CAN, data2);
            }
        }

        private static Controller Of(CAN self)
        {
            foreach (Controller controller in channels)
            {
                if (controller.Owner == self) return controller;
            }
            throw new ObjectDisposedException("CAN");
        }

        /// <summary>
        /// Sends the outboxes once another open channel at the same bitrate acknowledges them: each message
        /// reaches every such channel whose filters accept it. Adds the events to raise.
        /// </summary>
        private static void Transmit(List<uint> events)
        {
            for (int from = 0; from < channels.Length; from++)
            {
                Controller sender = channels[from];
                Controller receiver = channels[1 - from];
                // Unlike a controller that keeps the CAN standard, which stops sending once its
                // transmit error count passes 255 (bus off) and lowers its error counts after
                // frames that go through, this stub still sends from a channel that is bus off,
                // and its counts fall only on Reset.
                if (sender.Owner == null || receiver.Owner == null || receiver.Bitrate != sender.Bitrate) continue;
                bool received = false, overrun = false;
                while (sender.Outbox.Count > 0)
                {
                    CAN.Message message = sender.Outbox.Dequeue();
                    if (!receiver.Accepts(message.ArbID)) continue;
                    if (receiver.Received.Count >= receiver.ReceiveBufferSize) { overrun = true; continue; }
                    CAN.Message copy = new CAN.Message();
                    Copy(message, copy);
                    copy.TimeStamp = DateTime.Now;
                    receiver.Received.Enqueue(copy);
                    received = true;
                }
                uint channel = (uint)(1 - from) + 1;
                if (received) events.Add(channel | DATA_RECEIVED << 8);
                if (overrun) events.Add(channel | (uint)CAN.Error.Overrun << 8);
            }
        }

        /// <summary>What goes over the bus: the ID, the DLC, the RTR and EID flags and DLC data bytes (none for RTR).</summary>
        private static void Copy(CAN.Message from, CAN.Message to)
        {
            to.ArbID = from.ArbID;
            to.DLC = from.DLC;
            to.IsRTR = from.IsRTR;
            to.IsEID = from.IsEID;
            Array.Clear(to.Data, 0, to.Data.Length);
            if (!from.IsRTR) Array.Copy(from.Data, to.Data, Math.Min(Math.Max(from.DLC, 0), 8));
            to.TimeStamp = from.TimeStamp;
        }

        internal static void CAN_Init(CAN self, CAN.Channel channel, uint bitrate)
        {
            CAN_Init(self, channel, bitrate, DEFAULT_RECEIVE_BUFFER_SIZE);
        }

        internal static void CAN_Init(CAN self, CAN.Channel channel, uint bitrate, int receiveBufferSize)
        {
            List<uint> events = new List<uint>();
            lock (channels)
            {
                channels[(int)channel - 1] = new Controller { Owner = self, Bitrate = bitrate, ReceiveBufferSize = receiveBufferSize };
                Transmit(events);
            }
            Raise(events);
        }

        internal static void SetExplicitFilters(CAN self, uint[] filters)
        {
            lock (channels) Of(self).ExplicitFilters = (uint[])filters.Clone();
        }

        internal static void SetGroupFilters(CAN self, uint[] lowerBounds, uint[] upperBounds)
        {
            lock (channels)
            {
                Controller controller = Of(self);
                controller.LowerBounds = (uint[])lowerBounds.Clone();
                controller.UpperBounds = (uint[])upperBounds.Clone();
            }
        }

        internal static void DisableExplicitFilters(CAN self)
        {
            lock (channels) Of(self).ExplicitFilters = null;
        }

        internal static void DisableGroupFilters(CAN self)
        {
            lock (channels)
            {
                Controller controller = Of(self);
                controller.LowerBounds = null;
                controller.UpperBounds = null;
            }
        }

        internal static int get_ReceiveErrorCount(CAN self)
        {
            lock (channels) return Of(self).ReceiveErrors;
        }

        internal static int get_TransmitErrorCount(CAN self)
        {
            lock (channels) return Of(self).TransmitErrors;
        }

        /// <summary>Clears both buffers and the error counts.</summary>
        internal static void Reset(CAN self)
        {
            lock (channels)
            {
                Controller controller = Of(self);
                controller.Received.Clear();
                controller.Outbox.Clear();
                controller.ReceiveErrors = 0;
                controller.TransmitErrors = 0;
            }
        }

        /// <summary>Moves up to count received messages into msg from offset on, filling the messages there (or new ones).</summary>
        internal static int GetMessages(CAN self, CAN.Message[] msg, int offset, int count)
        {
            lock (channels)
            {
                Controller controller = Of(self);
                int copied = 0;
                for (; copied < count && controller.Received.Count > 0; copied++)
                {
                    if (msg[offset + copied] == null) msg[offset + copied] = new CAN.Message();
                    Copy(controller.Received.Dequeue(), msg[offset + copied]);
                }
                return copied;
            }
        }

        internal static int PostMessages(CAN self, CAN.Message[] msg, int offset, int count)
        {
            List<uint> events = new List<uint>();
            lock (channels)
            {
                Controller controller = Of(self);
                for (int i = offset; i < offset + count; i++)
                {
                    CAN.Message copy = new CAN.Message();
                    Copy(msg[i], copy);
                    controller.Outbox.Enqueue(copy);
                }
                Transmit(events);
            }
            Raise(events);
            return count;
        }

        internal static int get_ReceivedMessagesCount(CAN self)
        {
            lock (channels) return Of(self).Received.Count;
        }

        internal static bool get_PostedMessagesSent(CAN self)
        {
            lock (channels) return Of(self).Outbox.Count == 0;
        }

        internal static void Dispose_native(CAN self)
        {
            lock (channels)
            {
                for (int i = 0; i < channels.Length; i++)
                {
                    if (channels[i].Owner == self) channels[i] = new Controller();
                }
            }
        }
    }
}
