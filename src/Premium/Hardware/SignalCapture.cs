/*
 * Captures the timing of a pin's signal through static native routines. Each instance only holds a
 * Port on that pin, either an InputPort or an InterruptPort depending on the constructor. Both
 * Read overloads check the disposed flag, then pass the port's Id as the pin number with the
 * caller's buffer slice and timeout. The native call fills the buffer and returns the number of
 * transitions. Once Dispose sets the flag, every later Read throws ObjectDisposedException.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Hardware
{
    /// <summary>
    /// A class that can capture signal timing. 
    /// </summary>
    public class SignalCapture : IDisposable
    {
        /// <summary>
        /// Created once by a constructor and never replaced; its Id is the only pin identity the
        /// native Read calls receive.
        /// </summary>
        private Microsoft.SPOT.Hardware.Port _internalPort;
        /// <summary>
        /// Set by Dispose and checked at the start of both Read overloads.
        /// </summary>
        private bool m_disposed = false;

        /// <summary>
        /// The property is typed as Port, so callers need a cast for InterruptPort members such as
        /// OnInterrupt. That cast only succeeds for objects built with the three-argument
        /// constructor.
        /// </summary>
        public Microsoft.SPOT.Hardware.Port InternalPort
        {
            get { return _internalPort; }
        }

        /// <summary>
        /// Allows you to initialize a SignalCapture on the specified pin.
        /// </summary>
        /// <param name="pin">The pin to capture signals from.</param>
        /// <param name="resistorMode">Sets the internal pull resistor.</param>
        public SignalCapture(Cpu.Pin pin, Port.ResistorMode resistorMode)
        {
            // The glitch filter is off, so the captured edges come from the pin without filtering
            // on this port.
            _internalPort = new InputPort(pin, false, resistorMode);
        }

        /// <summary>
        /// Allows you to initialize a SignalCapture on the specified pin.
        /// </summary>
        /// <param name="pin">The pin to capture signals from.</param>
        /// <param name="resistorMode">Sets the internal pull resistor.</param>
        /// <param name="interruptMode">Sets the interrupt mode to use.</param>
        public SignalCapture(Cpu.Pin pin, Port.ResistorMode resistorMode, Port.InterruptMode interruptMode)
        {
            // The interrupt mode only affects this port's own events; the native Read receives
            // just the pin number and not the mode.
            _internalPort = new InterruptPort(pin, false, resistorMode, interruptMode);
        }

        /// <summary>
        /// Capture next available signal and get the number of transitions.
        /// </summary>
        /// <param name="initialState">Initial state of the pin before capturing the signal.</param>
        /// <param name="buffer">Output buffer to store the signal timing.</param>
        /// <param name="count">Maximum number of samples to store in the output buffer.</param>
        /// <param name="timeout">Maximum number of milliseconds to wait for a signal.</param>
        /// <returns>Number of transitions captured.</returns>
        public int Read(out bool initialState, uint[] buffer, int offset, int count, int timeout)
        {
            // Checked before the port is touched, because after Dispose the port object is already
            // disposed.
            if (m_disposed)
                throw new ObjectDisposedException(GetType().Name);

            // The out overload reports the pin level at the start of capture, whereas the other
            // overload waits for a chosen level first.
            return Read((uint)this._internalPort.Id, out initialState, buffer, offset, count, timeout);
        }

        /// <summary>
        /// Capture next available signal and get the number of transitions.
        /// </summary>
        /// <param name="waitForState">True to wait for the signal to become high, false for low.</param>
        /// <param name="buffer">Output buffer to store the signal timing.</param>
        /// <param name="count">Maximum number of samples to store in the output buffer.</param>
        /// <param name="timeout">Maximum number of milliseconds to wait for a signal.</param>
        /// <returns>Number of transitions captured.</returns>
        public int Read(bool waitForState, uint[] buffer, int offset, int count, int timeout)
        {
            if (m_disposed)
                throw new ObjectDisposedException(GetType().Name);

            // Passing waitForState as true waits for a high level before capturing, and false
            // waits for a low level; the result is still the transition count.
            return Read((uint)this._internalPort.Id, waitForState, buffer, offset, count, timeout);
        }

        /// <summary>
        /// Disposes the SignalCapture instance, releasing used resources.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before the port is disposed, so a Read started afterward throws
            // instead of reading the Id of a disposed port.
            m_disposed = true;
            this._internalPort.Dispose();
        }

        #region Native Calls
        /// <summary>
        /// The two natives share a name and differ only in out bool versus bool. That difference is
        /// what picks between them from the public overloads.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private static extern int Read(uint pin, out bool initialState, uint[] buffer, int offset, int count, int timeout);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private static extern int Read(uint pin, bool waitforInitialState, uint[] buffer, int offset, int count, int timeout);
        #endregion
    }
}
