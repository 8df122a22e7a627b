using System;
using System.IO.Ports;
using System.Timers;

namespace ModbusSerialSlave
{
    /// <summary>
    /// Modbus serial slave library.
    /// </summary>
    internal partial class ModbusSlave
    {
        #region Public properties

        /// <summary>
        /// The slave address (must be between 1 and 247).
        /// </summary>
        public ushort Address { get; set; } = 1;

        /// <summary>
        /// Current error.
        /// </summary>
        public Error error { get; private set; } = Error.NoError;

        /// <summary>
        /// Current error description (null is there is no error).
        /// </summary>
        public string errorString { get; private set; } = null;

        /// <summary>
        /// Current library state.
        /// </summary>
        public State state { get; private set; } = State.UnconnectedState;

        #endregion

        /// <summary>
        /// Library errors.
        /// </summary>
        public enum Error
        {
            NoError = 0,
            ConnectionError = 1,
            ConfigurationError = 2,
            SerialError = 3,
            TimeoutError = 4,
            UnknownError = 5
        }

        /// <summary>
        /// Library states.
        /// </summary>
        public enum State
        {
            UnconnectedState = 0,
            ConnectingState = 1,
            ConnectedState = 2,
            ClosingState = 3
        }

        /// <summary>
        /// Construct a Modbus serial slave.
        /// </summary>
        /// <param name="portName">The name of the port on which the slave will listen.</param>
        /// <param name="address">The slave address (must be between 1 and 247).</param>
        public ModbusSlave(string portName, ushort address)
        {
            // On an invalid address the constructor returns before PortName is set, so ssp stays
            // null and connect and disconnect return false. No handler can be subscribed yet, so
            // the fault is visible only through error and errorString.
            if ((address < ModbusConstants.MIN_SLAVE_ADDRESS) || (address > ModbusConstants.MAX_SLAVE_ADDRESS))
            {
                OnErrorOccurred(Error.ConfigurationError, "Invalid slave address. (Valid: 1-247).");
                return;
            }

            Address = address;
            // Assigning PortName opens or joins the shared port. A failure there is reported
            // through ErrorOccurred, not thrown.
            PortName = portName;
        }

        /// <summary>
        /// Modbus slave destructor.
        /// </summary>
        ~ModbusSlave()
        {
            // Frees this slave's address on the shared port. When the last slave releases it, the
            // port closes.
            if (ssp != null)
                ssp.Release(this);
        }

        /// <summary>
        /// Connect the Modbus slave.
        /// </summary>
        public bool connect()
        {
            if (ssp == null)
                return false;

            try
            {
                // A true result means the RTU machine has started, not that the slave is
                // connected. ConnectedState is raised later, after 3.5 character times of silence.
                OnStateChanged(State.ConnectingState);
                StartModbus();
                return true;
            }
            catch (Exception exception)
            {
                // StartModbus throws when no port is attached.
                OnErrorOccurred(Error.ConnectionError, exception.Message);
                OnStateChanged(State.UnconnectedState);
                return false;
            }
        }

        /// <summary>
        /// Disconnect the Modbus slave.
        /// </summary>
        public bool disconnect()
        {
            if (ssp == null)
                return false;

            // StopModbus raises UnconnectedState, so callers see Closing followed by Unconnected.
            OnStateChanged(State.ClosingState);
            StopModbus();
            return true;
        }

        /// <summary>
        /// State changed event.
        /// </summary>
        public event StateChangedEventHandler StateChanged;

        /// <summary>
        /// Delegate for state changed event.
        /// </summary>
        /// <param name="e">ModbusSlave instance that triggered the event.</param>
        /// <param name="state">New state.</param>
        public delegate void StateChangedEventHandler(ModbusSlave e, State state);

        /// <summary>
        /// Error occurred event.
        /// </summary>
        public event ErrorOccurredEventHandler ErrorOccurred;

        /// <summary>
        /// Delegate for error occurred event.
        /// </summary>
        /// <param name="e">ModbusSlave instance that triggered the event.</param>
        /// <param name="error">Error.</param>
        public delegate void ErrorOccurredEventHandler(ModbusSlave e, Error error);

        private void OnErrorOccurred(Error error, string errorString)
        {
            // error and errorString are set before the event fires, so handlers can read both.
            this.error = error;
            this.errorString = errorString;
            ErrorOccurred?.Invoke(this, error);
        }

        private void OnStateChanged(State state)
        {
            // Repeated states are not re-raised.
            if (this.state == state)
                return;

            this.state = state;
            StateChanged?.Invoke(this, state);
        }

        private void OnPortErrorReceived(object sender, SerialError error)
        {
            // Serial line errors are only reported. Reception and the RTU state are left
            // unchanged.
            OnErrorOccurred(Error.SerialError, error.ToString());
        }


        /// <summary>
        /// Data written event.
        /// </summary>
        public event DataWrittenEventHandler DataWritten;

        /// <summary>
        /// Delegate for data written event.
        /// </summary>
        /// <param name="e">ModbusSlave instance that triggered the event.</param>
        /// <param name="registerType">Register's type in which the data was written.</param>
        /// <param name="address">Address at which the data was written.</param>
        /// <param name="size">Number of values written.</param>
        public delegate void DataWrittenEventHandler(ModbusSlave e, ModbusDataUnit.RegisterType registerType, ushort address, int size);
    }
}
