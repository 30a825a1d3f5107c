/*
 * Sends and receives CAN messages on two channels and turns native notifications into .NET events.
 * Each CAN instance initializes its channel natively and then stores itself in the static canList
 * at index channel minus one. The static constructor registers a single dispatcher for all
 * channels. That dispatcher splits data2 into a channel number (low byte) and an event type
 * (higher bits). Type 0xFF raises DataReceivedEvent, but only when messages are waiting; any other
 * type is cast to Error and raises ErrorReceivedEvent. Handlers start as no-op delegates, so the
 * dispatcher never invokes null. Dispose clears the slot under the same lock the dispatcher uses.
 */
using System;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Hardware
{
    /// <summary>
    /// Represents the method that will handle the DataRecievedEvent.
    /// </summary>
    /// <param name="sender">Object from which the event was sent.</param>
    /// <param name="args">Arguments of the DataRecievedEvent.</param>
    public delegate void CANDataReceivedEventHandler(CAN sender, CANDataReceivedEventArgs args);

    /// <summary>
    /// Represents the method that will handle the ErrorReceivedEvent.
    /// </summary>
    /// <param name="sender">Object from which the event was sent.</param>
    /// <param name="args">Arguments of the ErrorReceivedEvent.</param>
    public delegate void CANErrorReceivedEventHandler(CAN sender, CANErrorReceivedEventArgs args);

    /// <summary>
    /// Class to store CAN information after an ErrorReceivedEvent.
    /// </summary>
    public class CANErrorReceivedEventArgs
    {
        /// <summary>
        /// Error events.
        /// </summary>
        public readonly CAN.Error Error;

        /// <summary>
        /// Constructor for CANErrorReceivedEventArgs.
        /// </summary>
        /// <param name="Error">ErrorType.</param>
        public CANErrorReceivedEventArgs(CAN.Error Error)
        {
            // Error is readonly and set only here, so one args object describes exactly one error.
            this.Error = Error;
        }
    }

    /// <summary>
    /// Class to store CAN information after a DataRecievedEvent.
    /// </summary>
    public class CANDataReceivedEventArgs
    {
        /// <summary>
        /// Constructor for CANDataReceivedEventArgs.
        /// </summary>
        public CANDataReceivedEventArgs()
        {
        }
    }

    /// <summary>
    /// CAN Bus using underlying CAN ports.
    /// </summary>
    public class CAN : IDisposable
    {
        /// <summary>
        /// Serves as the mask for the channel byte and also equals the data-received type tested
        /// after the shift. For example, data2 0xFF02 gives index 1 (Channel_2) with type 0xFF
        /// (data). Likewise, 0x0201 gives index 0 (Channel_1) with type 2 (BusOff).
        /// </summary>
        private const uint DATA_RECEIVED = 0xFF;

        #region Dummy Method and Arguments
        /// <summary>
        /// Dummy method for error event.
        /// </summary>
        /// <param name="sender">CAN sender of the dummy event.</param>
        /// <param name="args">Arguments for the dummy event.</param>
        private static void _DummyErrorEvent(CAN sender, CANErrorReceivedEventArgs args)
        {
        }

        /// <summary>
        /// Dummy method for data event.
        /// </summary>
        /// <param name="sender">CAN sender of the dummy event.</param>
        /// <param name="args">Arguments for the dummy event.</param>
        private static void _DummyDataEvent(CAN sender, CANDataReceivedEventArgs args)
        {
        }

        /// <summary>
        /// One shared, field-less instance is passed to every data handler on every channel, so
        /// handlers must call GetMessages to obtain the data.
        /// </summary>
        private static CANDataReceivedEventArgs _dummyReceivedArgs;

        //Create the dummy event handlers
        private CANDataReceivedEventHandler _onReceiveData = new CANDataReceivedEventHandler(_DummyDataEvent);
        /// <summary>
        /// Because each handler field starts as a no-op delegate, it stays non-null even after
        /// every user handler is removed with -=. That is why the dispatcher invokes it without a
        /// null check.
        /// </summary>
        private CANErrorReceivedEventHandler _onReceiveError = new CANErrorReceivedEventHandler(_DummyErrorEvent);
        #endregion

        #region Events
        /// <summary>
        /// Two slots indexed by channel minus one; the array also serves as the lock object for
        /// constructors, Dispose and the dispatcher.
        /// </summary>
        private static CAN[] canList;
        /// <summary>
        /// Kept so Dispose can find this instance's slot again.
        /// </summary>
        private byte channel;

        /// <summary>
        /// Occurs when the underlying CAN object receives a data packet.
        /// </summary>
        public event CANDataReceivedEventHandler DataReceivedEvent
        {
            // The Synchronized accessors lock this instance, so concurrent += and -= calls on the
            // same CAN object do not lose a handler.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this._onReceiveData += value;
            }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this._onReceiveData -= value;
            }
        }

        /// <summary>
        /// Occurs when the underlying CAN object receives an error packet.
        /// </summary>
        public event CANErrorReceivedEventHandler ErrorReceivedEvent
        {
            // Uses the same locking pattern as DataReceivedEvent, applied to the error handler
            // delegate.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this._onReceiveError += value;
            }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this._onReceiveError -= value;
            }
        }
        #endregion

        /// <summary>
        /// Runs before the first CAN instance is created, so canList exists before any constructor
        /// locks it, and the dispatcher is registered once per process.
        /// </summary>
        static CAN()
        {
            // The two slots match Channel_1 (1) and Channel_2 (2) after subtracting one.
            canList = new CAN[2];
            _dummyReceivedArgs = new CANDataReceivedEventArgs();

            // Every channel shares this one callback, registered under event ID 0x04; it tells
            // channels apart only through data2.
            RENVABEX.Premium.System.InternalEvent.RegisterEvent(RENVABEX.Premium.System.InternalEvent.EVENT_CAN, nativeEventDispatcher_OnInterrupt);
        }

        /// <summary>
        /// On a static method, Synchronized locks the type, so notifications are handled one at a
        /// time and user handlers run inside that lock.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static void nativeEventDispatcher_OnInterrupt(uint eventID, uint data2, DateTime time)
        {
            uint eventType;

            CAN CANObject = null;

            lock (canList)
            {
                // A low byte of 1 or 2 selects a slot. Any other low byte, 0 included, falls
                // outside the two-element canList.
                CANObject = canList[(data2 & DATA_RECEIVED) - 1];
            }

            // A null slot means the channel was never opened or has been disposed, and in that
            // case the notification is dropped.
            if (CANObject != null)
            {
                // The shift removes the channel byte, so 0xFF01 becomes 0xFF and 0x0302 becomes 3.
                eventType = data2 >> 8;
                if (eventType == DATA_RECEIVED)
                {
                    // A data notification that arrives while the receive buffer is empty raises no
                    // event.
                    if (CANObject.ReceivedMessagesCount > 0)
                        CANObject._onReceiveData(CANObject, _dummyReceivedArgs);
                }
                else
                {
                    // The byte cast keeps the low eight bits of the type. Values 0 to 3 map to
                    // named Error members; for example, 0x0301 gives ErrorPassive on Channel_1.
                    CANObject._onReceiveError(CANObject, new CANErrorReceivedEventArgs((Error)(byte)eventType));
                }
            }
        }

        #region CanMessage
        /// <summary>
        /// Class to store extended information about a CAN message.
        /// </summary>
        public class Message
        {
            /// <summary>
            /// Arbitration ID.
            /// </summary>
            public uint ArbID;

            /// <summary>
            /// Data Length Code.
            /// </summary>
            public int DLC;

            /// <summary>
            /// Set to true for RTR messages.
            /// </summary>
            public bool IsRTR;

            /// <summary>
            /// Set to true for an extended ID.
            /// </summary>
            public bool IsEID;

            /// <summary>
            /// Data contained by this message.
            /// </summary>
            public readonly byte[] Data = new byte[8];

            /// <summary>
            /// System time of when this message was received.
            /// </summary>
            public DateTime TimeStamp = DateTime.Now;

            /// <summary>
            /// Constructor for the CanMessage.
            /// </summary>
            public Message()
            { }
        }
        #endregion

        #region Enum Defines
        /// <summary>
        /// CAN Error Codes.
        /// </summary>
        public enum Error : byte
        {
            /// <summary>
            /// Overrun Rx Buffer
            /// </summary>
            Overrun = 0,

            /// <summary>
            /// Overrange Rx Buffer
            /// </summary>
            RXOver = 1,

            /// <summary>
            /// Bus Off (too many errors occured).
            /// </summary>
            BusOff = 2,

            /// <summary>
            /// Tx/Rx error (lots of error frames).
            /// </summary>
            ErrorPassive = 3,
        }

        /// <summary>
        /// Allows you to select a channel. 
        /// </summary>
        public enum Channel : byte
        {
            /// <summary>
            /// CAN Unit #1
            /// </summary>
            Channel_1 = 0x01,

            /// <summary>
            /// CAN Unit #2
            /// </summary>
            Channel_2 = 0x02,
        }
        #endregion

        #region Native Calls
        /// <summary>
        /// Sets the explicit acceptance filters.
        /// </summary>
        /// <param name="filters">Filters to use.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetExplicitFilters(uint[] filters);

        /// <summary>
        /// Sets the group acceptance filters.
        /// </summary>
        /// <param name="lowerBounds">Lower bounds.</param>
        /// <param name="upperBounds">Upper bounds.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetGroupFilters(uint[] lowerBounds, uint[] upperBounds);

        /// <summary>
        /// Disables explicit acceptance filter.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void DisableExplicitFilters();

        /// <summary>
        /// Disables group acceptance filter.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void DisableGroupFilters();

        /// <summary>
        /// The two CAN_Init overloads match the two constructors; one also takes a receive buffer
        /// size.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void CAN_Init(Channel channel, uint bitrate);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void CAN_Init(Channel channel, uint bitrate, int receiveBufferSize);

        /// <summary>
        /// Amount of receive errors.
        /// </summary>
        public extern int ReceiveErrorCount
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Amount of transmit errors.
        /// </summary>
        public extern int TransmitErrorCount
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Resets the CAN device and clears internal buffers.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Reset();

        /// <summary>
        /// Gets the messages received by this device.
        /// </summary>
        /// <param name="msg">Array to receive the messages.</param>
        /// <param name="offset">Offset in the array.</param>
        /// <param name="count">Maximum number of messages returned.</param>
        /// <returns>Number of messages copied to the given array.</returns>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern int GetMessages(Message[] msg, int offset, int count);

        /// <summary>
        /// Posts messages to be sent using this device.
        /// </summary>
        /// <param name="msg">Array of messages.</param>
        /// <param name="offset">Offset in the array.</param>
        /// <param name="count">Maximum number of messages sent.</param>
        /// <returns>Number of messages copied to the outbox.</returns>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern int PostMessages(Message[] msg, int offset, int count);

        /// <summary>
        /// Number of messages ready to be read.
        /// </summary>
        public extern int ReceivedMessagesCount
        {
            // The dispatcher reads this count to decide whether a data notification becomes an
            // event.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Checks if sending messages has been completed.
        /// </summary>
        public extern bool PostedMessagesSent
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Called only from Dispose, inside the canList lock, after this instance's slot has been
        /// cleared.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void Dispose_native();
        #endregion

        #region Constructor
        /// <summary>
        /// Sets up the device and initializes the pins.
        /// </summary>
        /// <param name="channel">Channel to use.</param>
        /// <param name="bitrate">Bitrate to use.</param>
        public CAN(Channel channel, uint bitrate)
        {
            // Native init runs before registration, so if CAN_Init throws, the canList slot keeps
            // its earlier occupant.
            CAN_Init(channel, bitrate);
            this.channel = (byte)channel;

            lock (canList)
            {
                // Storing here replaces any instance already in the slot, so from then on only the
                // newest object on a channel receives events.
                canList[(byte)channel - 1] = this;
            }
        }

        /// <summary>
        /// Sets up the device and initializes the pins.
        /// </summary>
        /// <param name="channel">Channel to use.</param>
        /// <param name="bitrate">Bitrate to use.</param>
        /// <param name="receiveBufferSize">Size of the receive buffer.</param>
        public CAN(Channel channel, uint bitrate, int receiveBufferSize)
        {
            // Same order as the two-argument constructor: native init first, then the channel
            // byte, then registration.
            CAN_Init(channel, bitrate, receiveBufferSize);
            this.channel = (byte)channel;

            lock (canList)
            {
                canList[(byte)channel - 1] = this;
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~CAN()
        {
            // Routes through Dispose, whose disposed flag keeps the native release from running
            // twice.
            Dispose();
        }
        #endregion

        /// <summary>
        /// Stays 0 until Dispose finishes its work, then becomes 1.
        /// </summary>
        byte disposed;

        /// <summary>
        /// Disposes the CAN instance, releasing resources.
        /// </summary>
        public void Dispose()
        {
            // A second call, including one from the finalizer after an explicit Dispose, does
            // nothing.
            if (this.disposed == 0)
            {
                lock (canList)
                {
                    // The slot is cleared under the lock the dispatcher also takes, so once
                    // disposal starts, a later notification no longer finds this object. A newer
                    // object that has taken the channel keeps its slot and the native channel.
                    if (canList[channel - 1] == this)
                    {
                        canList[channel - 1] = null;
                        Dispose_native();
                    }
                }
                // Set after the lock block, so if Dispose_native throws, the flag stays 0.
                this.disposed = 1;
            }
        }
    }
}
