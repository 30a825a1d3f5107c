/*
 * Two sealed wrappers each bind the base interface class to one fixed interface slot: the on-board
 * Ethernet controller and an SPI-attached ENC28J60. A static flag set in the constructor and
 * cleared in Dispose lets only one live object hold each slot. Each constructor subscribes to the
 * extended network-availability notification; the handler drops events for other slots and
 * re-raises the rest through the class's own cable-connectivity event. Open and Close wrap the
 * base calls and keep IsOpen in step, deactivating first when active. IsCableConnected reads
 * native link state and needs the interface open; the ENC28J60 variant also passes its pin setup
 * to native code and can pulse a reset line before opening.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Net.NetworkInformation;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Net
{
    public sealed class EthernetBuiltIn : NetworkInterfaceExtension,IDisposable
    {
        /// <summary>
        /// Native query of the physical link; the property below calls it only while the interface
        /// is open.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern private bool IsCableConnected_Helper();

        /// <summary>
        /// Static, so the flag is shared by every instance of this class; a second constructor call
        /// while it is true throws ReservedInterface until the holder is disposed.
        /// </summary>
        private static bool _reserved=false;
        private bool disposed=false;

        public class CableConnectivityEventArgs : Microsoft.SPOT.EventArgs
        {
            private bool _isConnected;

            internal CableConnectivityEventArgs(bool isConnected)
            {
                _isConnected = isConnected;
            }

            public bool IsConnected
            {
                get
                {
                    return _isConnected;
                }
            }
        }
        public delegate void CableConnectivityChangedEventHandler(
            object sender, 
            CableConnectivityEventArgs e);

        /// <summary>
        /// Backing delegate for the event below; the Synchronized accessors serialize concurrent
        /// subscribe and unsubscribe calls.
        /// </summary>
        private CableConnectivityChangedEventHandler _cableConnectivityChanged = null;

        public event CableConnectivityChangedEventHandler CableConnectivityChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _cableConnectivityChanged += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _cableConnectivityChanged -= value;
            }
        }

        /// <summary>
        /// The base Open opens the native driver and refreshes the NetworkInterface snapshot.
        /// IsOpen is set only after it returns, so if it throws the object stays closed and Open
        /// can be retried.
        /// </summary>
        public override void Open()
        {
            if (!IsOpen)
            {
                base.Open();

                IsOpen = true;
            }
        }

        /// <summary>
        /// The IsActivated check is needed because the base Deactivate throws AlreadyDeactivated on
        /// an inactive interface. IsOpen is forced false even when the object was never opened.
        /// </summary>
        public override void Close()
        {
            if (IsActivated)
            {
               Deactivate();
            }

            if(IsOpen)
            {
            base.Close();
            }

            IsOpen = false;
        }


        public EthernetBuiltIn()
            : base(InterfaceIndexReservation.BuiltIn_Ethernet)
        {
            // The base constructor has already run at this point: it looked up the
            // NetworkInterface and subscribed to address changes before this check can throw.
            if(_reserved) throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface, "The Interface is assigned to another object.");

            NetworkChangeExtension.NetworkAvailabilityChanged += new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

			// Set last, so a throw from the subscription above leaves the slot free.
			_reserved=true;
        }
		
        /// <summary>
        /// Routes finalization through Dispose so the reservation flag and the static event
        /// subscription are released even without an explicit Dispose call.
        /// </summary>
        ~EthernetBuiltIn()
        {
            Dispose();
        }

		
		public void Dispose()
        {
            // The disposed guard makes repeated calls, including the one from the finalizer,
            // no-ops.
            if (!disposed)
            {
            // A new delegate for the same instance and method compares equal to the one added in
            // the constructor, so this removes that subscription.
            NetworkChangeExtension.NetworkAvailabilityChanged -= new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            _reserved = false;
            if (IsOpen)
            {
                Close();
            }
			 disposed = true;
        }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, ExtendedNetworkAvailabilityEventArgs e)
        {
            // Nothing is raised without subscribers. The sender passed on is null, and the
            // availability flag becomes IsConnected.
            if (_cableConnectivityChanged != null)
            {
                if (e.InterfaceIndex == (int)InterfaceIndex)
                {
                    _cableConnectivityChanged(null, new CableConnectivityEventArgs(e.IsAvailable));
                }
            }
        }

        public bool IsCableConnected
        {
            get
            {
                // Throws NotOpen when closed rather than reporting a disconnected cable.
                if(IsOpen)
                     return IsCableConnected_Helper();
                throw new  NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }
        }
    }


    

    public sealed class EthernetENC28J60 : NetworkInterfaceExtension,IDisposable
    {
        /// <summary>
        /// Hands the SPI module, chip-select pin, interrupt pin and clock rate in kHz to native
        /// code as plain ints.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static private void SetHalConfig_Helper(int spi, int CS, int ExtInt, int clockRateKhz);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static private bool IsCableConnected_Helper();

        private static bool _reserved = false;
        private bool disposed=false;
        
        /// <summary>
        /// Stays null when the constructor receives GPIO_NONE, which turns Reset into a no-op.
        /// </summary>
        private OutputPort _reset = null;
		
        private void Reset()
        {
            if (_reset != null)
            {
                // Drives the line low for 20 ms, then high again, so the chip restarts before the
                // driver opens.
                _reset.Write(false);
                Thread.Sleep(20);
                _reset.Write(true);
            }
        }

        public override void Open()
        {
            if (!IsOpen)
            {
               Reset();
               // Runs after Reset so the driver opens against a freshly restarted chip.
               base.Open();
               IsOpen = true;
            }
        }

        public override void Close()
        {
            if (IsActivated)
            {
                Deactivate();
            }

            if (IsOpen)
            {
                base.Close();
            }

            IsOpen = false;
        }


        /// <summary>
        /// The clock defaults to 4000 kHz, i.e. 4 MHz. The reset port starts high so the chip is
        /// not held in reset; the pin setup reaches native code before the reservation flag is set.
        /// </summary>
        public EthernetENC28J60(
            SPI.SPI_module spi,
            Cpu.Pin chipSelect,
            Cpu.Pin externalInterrupt,
            Cpu.Pin reset,
            uint clockRateKhz = 4000)
            : base(InterfaceIndexReservation.ENC28j60_Ethernet)
        {

            if(_reserved) throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface, "The Interface is assigned to another object.");


            if (reset != Cpu.Pin.GPIO_NONE)
            {
                if (_reset != null)
                {
                    _reset.Dispose();
                }
                // Initial value true keeps the chip running until Reset pulls the line low.
                _reset = new OutputPort(reset, true);
            }

            SetHalConfig_Helper((int)spi, (int)chipSelect, (int)externalInterrupt, (int)clockRateKhz);

			_reserved=true;

            NetworkChangeExtension.NetworkAvailabilityChanged += new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }
		
		
		/// <summary>
		/// Unsubscribes, releases the reset port, closes if open, and only then frees the slot for
		/// another instance.
		/// </summary>
		public void Dispose()
        {
            if (!disposed)
            {
                NetworkChangeExtension.NetworkAvailabilityChanged -= new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                if (_reset != null)
                {
                    _reset.Dispose();
                }
                if (IsOpen)
                {
                    Close();
                }
                _reserved = false;
                disposed = true;
            }
        }

        ~EthernetENC28J60()
        {
            Dispose();
        }

        public  class CableConnectivityEventArgs : Microsoft.SPOT.EventArgs
        {
            private bool _isConnected;

            internal CableConnectivityEventArgs(bool isConnected)
            {
                _isConnected = isConnected;
            }

            public bool IsConnected
            {
                get
                {
                    return _isConnected;
                }
            }
        }

        public delegate void CableConnectivityChangedEventHandler(
            object sender,
            CableConnectivityEventArgs e
            );

        private CableConnectivityChangedEventHandler _cableConnectivityChanged = null;

        public event CableConnectivityChangedEventHandler CableConnectivityChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _cableConnectivityChanged += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _cableConnectivityChanged -= value;
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, ExtendedNetworkAvailabilityEventArgs e)
        {
            if (_cableConnectivityChanged != null)
            {
                // Availability events for other slots are ignored; only this interface's changes
                // reach subscribers.
                if (e.InterfaceIndex == (int)InterfaceIndex)
                {
                    _cableConnectivityChanged(null, new CableConnectivityEventArgs(e.IsAvailable));
                }
            }
        }

        public bool IsCableConnected
        {
            get
            {
                if (IsOpen)
                    return IsCableConnected_Helper();
                // As with the built-in class, reading link state on a closed interface throws
                // NotOpen.
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }
        }
   }
}
