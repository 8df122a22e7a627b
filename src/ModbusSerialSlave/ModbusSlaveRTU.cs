/*
 * Implements the Modbus RTU side of the slave: serial bytes and timer ticks drive a state machine
 * that frames requests, checks them, dispatches them to the data store and writes replies. A
 * shared port object passes each received chunk to every slave attached to that port, and
 * ReadFrame appends the chunk to the frame buffer and restarts the silence timers. After 1.5
 * character times of silence the frame is closed and its CRC checked. After 3.5 character times
 * the frame is processed and the slave returns to Idle. The data and timer handlers are
 * synchronized on the instance, so those two never run at the same time for one slave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Timers;

namespace ModbusSerialSlave
{
    internal partial class ModbusSlave
    {
        // Public:
        public enum SerialParameter
        {
            Parity,
            BaudRate,
            DataBits,
            StopBits
        }

        /// <summary>
        /// Parameters apply to the shared port, so a change affects every slave on that port name.
        /// The port must already be open through some slave, or ArgumentException is thrown.
        /// </summary>
        public static void SetSerialPortParameter(string portName, SerialParameter parameter, object value)
        {
            SharedSerialPort.SetSerialPortParameter(portName, parameter, value);
        }

        public static object GetSerialPortParameter(string portName, SerialParameter parameter)
        {
            return SharedSerialPort.GetSerialPortParameter(portName, parameter);
        }

        public string PortName
        {
            get { return ssp.PortName; }
            set
            {
                // Setting the same name does nothing. Otherwise the slave first drops its handlers
                // and its address claim on the old port, then claims the new one. If the claim
                // throws, ssp stays null, so connect and disconnect return false until a usable
                // name is set.
                if (ssp != null && ssp.PortName == value)
                    return;

                // Detach from the old port.
                try
                {
                    if (ssp != null)
                    {
                        ssp.DataReceived -= OnPortDataReceived;
                        ssp.ErrorReceived -= OnPortErrorReceived;
                        ssp.Release(this);
                        ssp = null;
                    }

                    // Attach to the new port.
                    ssp = SharedSerialPort.RequestPort(value, this);
                    ssp.DataReceived += OnPortDataReceived;
                    ssp.ErrorReceived += OnPortErrorReceived;
                }
                catch (Exception exception)
                {
                    // A duplicate address on the port arrives as UnauthorizedAccessException, so
                    // it is reported as a connection error, like a port that cannot be opened.
                    if (exception is UnauthorizedAccessException || exception is InvalidOperationException)
                    {
                        OnErrorOccurred(Error.ConnectionError, exception.Message);
                    }
                    else
                    {
                        OnErrorOccurred(Error.ConfigurationError, exception.Message);
                    }
                }
            }
        }

        // Private:
#pragma warning disable IDE0044
        private enum RTUState
        {
            None,
            Initial,
            Idle,
            Emission,
            Reception,
            ControlAndWaiting
        }
#pragma warning restore IDE0044

        /// <summary>
        /// None means stopped. StartModbus moves to Initial, and from there the timer and data
        /// handlers move the state between Idle, Reception, ControlAndWaiting and Emission.
        /// </summary>
        private RTUState rtu_state = RTUState.None;

        /// <summary>
        /// Request bytes collect here from the address byte through the CRC. frameLength is a byte,
        /// so at most 255 bytes are kept.
        /// </summary>
        private byte[] frame;
        private byte frameLength;
        /// <summary>
        /// Set when the frame is for another address, overflows, fails its CRC or is disturbed
        /// while waiting. Such a frame is dropped without a reply.
        /// </summary>
        private bool frameNOK;

        private System.Timers.Timer timer;
        /// <summary>
        /// Ticks since the timers were last restarted; a time point fires when the counter is a
        /// multiple of its constant.
        /// </summary>
        private int counter;
        /// <summary>
        /// Flags for the pending 1.5 and 3.5 character-time points, each cleared as it fires.
        /// </summary>
        private bool isT15On;
        private bool isT35On;
        private SharedSerialPort ssp;

        /// <summary>
        /// Does nothing unless the state is None.
        /// </summary>
        private void StartModbus()
        {
            if (rtu_state != RTUState.None)
                return;

            if (ssp == null)
                throw new InvalidOperationException("Can't connect Modbus slave to an invalid port.");

            rtu_state = RTUState.Initial;

            // Init frame.
            frame = new byte[256];
            frameLength = 0;
            frameNOK = false;

            // Timers.
            timer = new System.Timers.Timer();
            timer.Elapsed += OnTimerElapsed;
            timer.AutoReset = true;
            // Timer tick = 0.5 * characterTime (valid only for BaudRate <= 19200, fixed tick above).
            if (ssp.BaudRate > ModbusConstants.HIGH_BAUD_RATE_THRESHOLD)
                timer.Interval = ModbusConstants.HIGH_BAUD_RATE_CHAR_TIME_UNIT_MSEC;
            else timer.Interval = ModbusConstants.LOW_BAUD_RATE_CHAR_TIME_FACTOR / ssp.BaudRate;
            counter = 0;
            // Only the 3.5 time point is armed, so the slave must see that much silence in Initial
            // before it goes Idle and reports ConnectedState.
            SetTimers(false, true);
        }

        private void StopModbus()
        {
            // Stops the ticks before dropping the buffer and timer. The state returns to None so a
            // later StartModbus can run.
            SetTimers(false, false);
            rtu_state = RTUState.None;
            frame = null;
            timer = null;
            OnStateChanged(State.UnconnectedState);
        }

        private void HandleReadWriteException(Exception ex)
        {
            if (ex is InvalidOperationException)
                OnErrorOccurred(Error.ConnectionError, "The port has suddenly closed.");
            else if (ex is TimeoutException)
                OnErrorOccurred(Error.TimeoutError, ex.Message);
            else OnErrorOccurred(Error.UnknownError, "An unknwon error has occurred.");
        }

        /// <summary>
        /// Answers the four read functions. The count is checked against the bit or register limit,
        /// the values are copied from the store through GetData, and they are packed into a
        /// response of function code, byte count and data.
        /// </summary>
        private void HandleReadRequest(ModbusFunction readFunc, ushort startAddress, ushort valuesCount)
        {
            bool isCoils = (readFunc == ModbusFunction.ReadCoils || readFunc == ModbusFunction.ReadDiscreteInputs);

            if (valuesCount < ModbusConstants.MIN_READ_COUNT || valuesCount > (isCoils ? ModbusConstants.MAX_READ_BIT_COUNT : ModbusConstants.MAX_READ_REG_COUNT))
            {
                SendException(ModbusException.IllegalDataValue);
                return;
            }

            // Get values from store.
            var getValues = new ModbusDataUnit(ModbusDataUnit.RegisterTypeFromFunction(readFunc), startAddress, valuesCount);
            // GetData fails when no map exists for the type or the range falls outside it, and
            // that is reported as an illegal address.
            if (!GetData(getValues))
            {
                SendException(ModbusException.IllegalDataAddress);
                return;
            }

            // Frame size is 2 (Function code & byte count) plus needed bytes.
            byte dataSize;
            bool hasPartialByte = false;
            if (isCoils)
            {
                // Bits need one byte per 8, rounded up. For example, 10 coils give 1 + 1 = 2 data
                // bytes and a 4-byte response before the address and CRC are added.
                dataSize = (byte)(valuesCount / 8);
                hasPartialByte = (valuesCount % 8 != 0);
                if (hasPartialByte)
                    dataSize++;
            }
            else dataSize = (byte)(valuesCount * 2);
            var response = new byte[dataSize + 2];

            // Function field: same as what's received (and otherwise tested).
            response[0] = (byte)readFunc;

            // Byte count.
            response[1] = dataSize;

            if (isCoils)
            {
                byte buffer = 0;
                for (int i = 0; i < valuesCount; i++)
                {
                    int iMod8 = i % 8;

                    // Bit i goes to bit i % 8 of its byte, with the first value in the least
                    // significant bit. A full buffer is flushed when the next byte starts, and the
                    // last, possibly partial, buffer goes into the final byte. With 10 coils, bits
                    // 0-7 are flushed to response[2] at i = 8, and bits 8-9 land in response[3].
                    if (iMod8 == 0 && i != 0)
                    {
                        response[2 + i / 8 - 1] = buffer;
                        buffer = 0;
                    }

                    buffer |= (byte)((getValues.values[i] == 0) ? 0 : (1 << iMod8));
                }

                response[response.Length - 1] = buffer;
            }
            else
            {
                for (int i = 0; i < valuesCount; i++)
                {
                    ushort value = getValues.values[i];
                    // Registers are written big-endian, so 0x1234 becomes 0x12 then 0x34.
                    response[2 + 2 * i] = (byte)((value & 0xFF00) >> 8);
                    response[2 + 2 * i + 1] = (byte)(value & 0x00FF);
                }
            }

            // Send.
            SendResponse(response);
        }

        private void HandleSingleWriteRequest(ModbusFunction writeFunc, ushort address, ushort data)
        {
            // If it's a coil check for exact data value.
            if (writeFunc == ModbusFunction.WriteSingleCoil && (data != 0xFF00 && data != 0))
            {
                SendException(ModbusException.IllegalDataValue);
                return;
            }

            // Try to write new coil/register value in data store.
            bool success = SetData(
                (writeFunc == ModbusFunction.WriteSingleCoil) ? ModbusDataUnit.RegisterType.Coils : ModbusDataUnit.RegisterType.HoldingRegisters,
                address,
                data);

            // SendResponse with no argument echoes the whole received frame, including its own
            // CRC.
            if (success)
            {
                // An echo of the request is sent.
                SendResponse();
                return;
            }

            SendException(ModbusException.IllegalDataAddress);
        }

        /// <summary>
        /// The request holds the address, function, start (2 bytes), count (2 bytes), the byte
        /// count at index 6, data from index 7 and a 2-byte CRC. The byte count must therefore
        /// equal frameLength - 9: writing 2 registers gives 4 data bytes in a 13-byte frame.
        /// </summary>
        private void HandleMultipleWriteRequest(ModbusFunction writeFunc, ushort startAddress, ushort valuesCount)
        {
            // Request frame should have a minimum length (8).
            if (frameLength < 8)
            {
                SendException(ModbusException.IllegalDataValue);
                return;
            }

            bool isCoils = (writeFunc == ModbusFunction.WriteMultipleCoils);

            // Check that data has right size.
            byte dataSize = frame[6];
            // The byte count must also cover the requested values; for example, 10 coils need (10
            // + 7) / 8 = 2 bytes.
            if (dataSize != (frameLength - 9)
                || dataSize < (isCoils ? (valuesCount + 7) / 8 : valuesCount * 2)
                || valuesCount < 1
                || ((valuesCount > (isCoils ? ModbusConstants.MAX_WRITE_BIT_COUNT : ModbusConstants.MAX_WRITE_REG_COUNT))))
            {
                SendException(ModbusException.IllegalDataValue);
                return;
            }

            // Built with the count constructor, so its address range exists and can be checked
            // against the map before any values are decoded.
            var newValues = new ModbusDataUnit(ModbusDataUnit.RegisterTypeFromFunction(writeFunc), startAddress, valuesCount);

            // Check data address.
            if (!ModbusDataUnit.InRange(GetSetRegister(newValues.registerType), newValues))
            {
                SendException(ModbusException.IllegalDataAddress);
                return;
            }

            // Get new values.
            newValues.values = new ushort[valuesCount];
            if (isCoils)
            {
                // Least significant bit of first byte is first output.
                byte buffer = 0;
                for (int i = 0; i < valuesCount; i++)
                {
                    if (i % 8 == 0)
                    {
                        // A new frame byte is loaded every 8 values and shifted right, taking
                        // outputs from the least significant bit upward.
                        buffer = frame[7 + i / 8];
                    }

                    newValues.values[i] = (ushort)(buffer & 1);
                    buffer >>= 1;
                }
            }
            else
            {
                for (int i = 0; i < valuesCount; i++)
                {
                    // Register data is read big-endian, two bytes per value.
                    newValues.values[i] = (ushort)((frame[7 + 2 * i] << 8) | frame[7 + 2 * i + 1]);
                }
            }

            // Set new values and return an echo of the request. Map failure to a modbus exception.
            if (SetData(newValues))
                SendResponse(frame, 1, 5);
            else SendException(ModbusException.IllegalDataAddress);
        }

        /// <summary>
        /// Applies the mask-write rule to one holding register. It reads the AND mask from bytes
        /// 4-5 and the OR mask from bytes 6-7, so it needs at least 8 bytes.
        /// </summary>
        private void HandleMaskWriteRequest(ushort address)
        {
            // Request frame should have a valid length (8).
            if (frameLength < 8)
            {
                SendException(ModbusException.IllegalDataValue);
                return;
            }

            // Get current value.
            if (!GetData(ModbusDataUnit.RegisterType.HoldingRegisters, address, out ushort value))
            {
                SendException(ModbusException.IllegalDataAddress);
                return;
            }

            // Example: value 0x12 with AND 0xF2 and OR 0x25 gives (0x12 & 0xF2) | (0x25 & 0x0D) =
            // 0x17.
            ushort mask = (ushort)((frame[4] << 8) | frame[5]);
            ushort orMask = (ushort)((frame[6] << 8) | frame[7]);

            // Algorithm:
            value = (ushort)((value & mask) | (orMask & ~mask));

            // Store the new value.
            if (!SetData(ModbusDataUnit.RegisterType.HoldingRegisters, address, value))
            {
                SendException(ModbusException.IllegalDataAddress);
                return;
            }

            // Send response of the request (echo).
            SendResponse();
        }

        /// <summary>
        /// Decodes the header bytes 0-5 and dispatches by function code. The two 16-bit fields mean
        /// start and count for most functions, but address and value for single writes.
        /// </summary>
        private void ProcessFrame()
        {
            // Check minimum length.
            if (frameLength < 6)
            {
                SendException(ModbusException.IllegalFunction);
                return;
            }

            bool isBroadcast = (frame[0] == 0);               // Slave recieve a request in broadcast.

            var modbusFunction = (ModbusFunction)frame[1];
            var startAddress = (ushort)((frame[2] << 8) | frame[3]);
            var valuesCount = (ushort)((frame[4] << 8) | frame[5]);

            // Read requests are answered only for non-broadcast frames.
            switch (modbusFunction)
            {
                case ModbusFunction.ReadCoils:
                case ModbusFunction.ReadDiscreteInputs:
                case ModbusFunction.ReadHoldingRegisters:
                case ModbusFunction.ReadInputRegister:
                    // Broadcast reads are dropped, while broadcast writes still update the store;
                    // SendResponse then suppresses their reply.
                    if (!isBroadcast)
                    {
                        HandleReadRequest(modbusFunction, startAddress, valuesCount);
                    }

                    break;
                case ModbusFunction.WriteSingleCoil:
                case ModbusFunction.WriteSingleRegister:
                    HandleSingleWriteRequest(modbusFunction, startAddress, valuesCount);
                    break;
                case ModbusFunction.MaskWriteRegister:
                    HandleMaskWriteRequest(startAddress);
                    break;
                case ModbusFunction.WriteMultipleCoils:
                case ModbusFunction.WriteMultipleRegisters:
                    HandleMultipleWriteRequest(modbusFunction, startAddress, valuesCount);
                    break;

                default: SendException(ModbusException.IllegalFunction); break;
            }
        }

        /// <summary>
        /// Replies only while in ControlAndWaiting, and never to a broadcast. Given a response, it
        /// builds the address, then response[offset..offset+length), then the CRC. Without a
        /// response it echoes the received frame unchanged.
        /// </summary>
        private void SendResponse(byte[] response = null, int offset = 0, int length = -1)
        {
            // A broadcast request gets no reply.
            if (!(rtu_state == RTUState.ControlAndWaiting) || frame[0] == 0)
                return;
            rtu_state = RTUState.Emission;

            byte[] localFrame;
            if (response == null)
            {
                localFrame = frame[..frameLength];
            }
            else
            {
                if (length == -1)
                    length = response.Length;

                localFrame = new byte[length + 3];
                localFrame[0] = (byte)Address;
                Array.Copy(response, offset, localFrame, 1, length);

                // Generate response CRC.
                ushort crc = CRC16(localFrame, 0, localFrame.Length - 2);
                // The CRC is sent low byte first, the same order CheckFrameCRC expects on input.
                localFrame[localFrame.Length - 2] = (byte)(crc & 0xFF);
                localFrame[localFrame.Length - 1] = (byte)((crc & 0xFF00) >> 8);
            }

            // Send response.
            try
            {
                ssp.Write(localFrame, 0, localFrame.Length, Address);
            }
            catch (Exception ex) { HandleReadWriteException(ex); }

            // Restarts the 3.5 wait after sending. The Emission state set above is replaced by
            // Idle in OnTimer3_5, which called ProcessFrame and finishes after it returns.
            SetTimers(false, true);
        }

        private void SendException(ModbusException exception)
        {
            // The exception reply repeats the request's function code with 128 added, so 0x03
            // becomes 0x83, followed by the exception code.
            SendResponse(new byte[] { (byte)(128 + frame[1]), (byte)exception }, 0, -1);
        }

        private void ReadFrame(byte[] data, int length)
        {
            // Get the frame.
            try
            {
                // Keep the frame within its buffer; an oversized frame is marked as invalid.
                int room = byte.MaxValue - frameLength;
                // Room is counted against 255 because frameLength is a byte. With 250 bytes held,
                // a 10-byte chunk keeps 5 bytes and marks the frame invalid.
                if (length > room)
                {
                    frameNOK = true;
                    length = room;
                }

                Array.Copy(data, 0, frame, frameLength, length);
                frameLength += (byte)length;

                // Recieve the first character of the request.
                if (rtu_state == RTUState.Idle)
                {
                    // Only the first chunk after Idle is checked, since frame[0] is the address
                    // byte. A frame for another slave is still collected so the timers can find
                    // its end, and is then dropped.
                    if (frame[0] != Address && frame[0] != 0)
                        frameNOK = true;
                    rtu_state = RTUState.Reception;
                }

                // Restart the timer.
                SetTimers(true, true);
            }
            catch (Exception ex) { HandleReadWriteException(ex); }
        }

        /// <summary>
        /// Every call restarts counting from zero, so each received chunk pushes both time points
        /// further out. With both flags false, the timer stays stopped.
        /// </summary>
        private void SetTimers(bool t15On = false, bool t35On = false)
        {
            timer.Stop();
            counter = 0;
            isT15On = t15On;
            isT35On = t35On;
            if (t15On | t35On)
                timer.Start();
        }

        /// <summary>
        /// Closes reception. A frame shorter than an address byte plus CRC, or with a bad CRC, is
        /// marked invalid, and the frame is then held until the 3.5 time point.
        /// </summary>
        private void OnTimer1_5()
        {
            // The last character or the request was received but control was not applied.
            if (rtu_state == RTUState.Reception)
            {
                rtu_state = RTUState.ControlAndWaiting;
                // frameNOK is tested first, so an already rejected frame skips the CRC check.
                if (!frameNOK && (frameLength < 3 || !CheckFrameCRC()))
                {
                    frameNOK = true;
                }
            }
        }

        private void OnTimer3_5()
        {
            // Simple waiting period or message is sent.
            if (rtu_state.Equals(RTUState.Initial) || rtu_state.Equals(RTUState.Emission))
            {
                // Idle comes before ConnectedState is raised, so a request or a disconnect() made on that event is not undone.
                bool connecting = rtu_state.Equals(RTUState.Initial);
                rtu_state = RTUState.Idle;
                if (connecting)
                    OnStateChanged(State.ConnectedState);
            }
            // The last character has been received and control can be applied.
            else if (rtu_state == RTUState.ControlAndWaiting)
            {
                // Response shound be sent only if it was a request.
                if (!frameNOK)
                {
                    // Runs inside the synchronized timer handler, so the reply is written while
                    // the instance lock is held.
                    ProcessFrame();
                }

                // The buffer is reset after processing whether the frame was answered, rejected or
                // ignored, ready for the next address byte.
                frameNOK = false;
                frameLength = 0;
                rtu_state = RTUState.Idle;
            }
        }

        /// <summary>
        /// Shares the instance lock with OnTimerElapsed, so a chunk is never appended while a tick
        /// closes or processes the frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnPortDataReceived(object sender, byte[] data, int length)
        {
            // In Initial, incoming bytes only restart the 3.5 wait, so Idle is reached only after
            // a silent gap.
            if (rtu_state == RTUState.Initial)
            {
                // Clear any signal on the line (may alter Modbus frame).
                SetTimers(false, true);
            }
            else if (rtu_state == RTUState.Idle || rtu_state == RTUState.Reception)
            {
                ReadFrame(data, length);
            }
            // Request should NOT be discarted : Test shows that it was if an other request was sent by master before having received a reply.
            else if (rtu_state == RTUState.ControlAndWaiting)
            {
                // Data arriving between the 1.5 and 3.5 time points invalidates the held frame, so
                // it is dropped without a reply.
                frameNOK = true;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnTimerElapsed(object source, ElapsedEventArgs e)
        {
            // Both time points are checked against the same count, so when both are armed the
            // shorter one fires first. Each flag is cleared before its handler runs, so each fires
            // once.
            counter++;
            if (isT15On && counter % ModbusConstants.TIMER_1_5 == 0)
            {
                isT15On = false;
                OnTimer1_5();
            }
            if (isT35On && counter % ModbusConstants.TIMER_3_5 == 0)
            {
                isT35On = false;
                OnTimer3_5();
            }
            // Stop the timer when no time point is pending.
            if (!isT35On && !isT15On)
                SetTimers();
            if (counter == 9)
                counter = 0;
        }

        private bool CheckFrameCRC()
        {
            // The received CRC sits low byte first in the last two bytes and is compared with the
            // CRC of every byte before them.
            return (((frame[frameLength - 1] << 8) | frame[frameLength - 2]) == CRC16(frame, 0, frameLength - 2));
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF and XOR in each byte. For each of its 8 bits, shift right
        /// and XOR 0xA001 when a 1 was shifted out. The loop runs from offset up to length, which
        /// acts as an end index; both callers pass offset 0.
        /// </summary>
        private static ushort CRC16(byte[] frame, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < length; i++)
            {
                crc ^= frame[i];
                for (int j = 0; j < 8; j++)
                {
                    bool carry = (crc & 0x01) == 0x01;
                    crc >>= 1;
                    if (carry)
                        crc ^= 0xA001;
                }
            }

            return crc;
        }

        /// <summary>
        /// Holds one SerialPort per port name, shared by every slave on it and kept in a static
        /// table. Each slave claims its address on the port, and the port closes once the last
        /// address is released.
        /// </summary>
        private class SharedSerialPort
        {
            private readonly SerialPort sp;
            /// <summary>
            /// Addresses of the attached slaves; two slaves on one port cannot share an address.
            /// </summary>
            private readonly List<ushort> slaves;

            #region Interface

            internal delegate void DataReceivedEventHandler(SharedSerialPort e, byte[] data, int length);
            internal delegate void ErrorReceivedEventHandler(SharedSerialPort e, SerialError error);

            internal event DataReceivedEventHandler DataReceived;
            internal event ErrorReceivedEventHandler ErrorReceived;

            /// <summary>
            /// Keyed by port name and static, so all slaves in the process see the same ports.
            /// </summary>
            private static readonly Dictionary<string, SharedSerialPort> SharedPorts = new Dictionary<string, SharedSerialPort>();

            internal string PortName { get { return sp.PortName; } }

            internal int BaudRate { get { return sp.BaudRate; } }
            #endregion

            #region Core
            private SharedSerialPort(string portName)
            {
                sp = new SerialPort(portName);
                slaves = new List<ushort>();

                sp.DataReceived += OnSerialDataReceived;
                sp.ErrorReceived += OnSerialErrorReceived;
                // The port opens in the constructor, so if opening throws, RequestPort leaves
                // before adding anything to SharedPorts.
                sp.Open();
            }

            /// <summary>
            /// Returns null on a duplicate address, which RequestPort turns into
            /// UnauthorizedAccessException.
            /// </summary>
            private SerialPort RequestShare(ushort address)
            {
                if (!slaves.Contains(address))
                {
                    slaves.Add(address);
                    return sp;
                }
                return null;
            }

            /// <summary>
            /// Closes the port and removes it from the table when its last address is released, so
            /// the next request reopens it.
            /// </summary>
            internal void Release(ModbusSlave slave)
            {
                slaves.Remove(slave.Address);

                // Close the port.
                if (slaves.Count == 0)
                {
                    if (sp.IsOpen)
                    {
                        sp.Close();
                    }
                    SharedPorts.Remove(sp.PortName);
                }
            }

            internal static SharedSerialPort RequestPort(string portName, ModbusSlave slave)
            {
                // Check port existence.
                SharedPorts.TryGetValue(portName, out SharedSerialPort ssp);

                if (ssp == null)
                {
                    ssp = new SharedSerialPort(portName);
                    SharedPorts.Add(portName, ssp);
                }

                if (ssp.RequestShare(slave.Address) == null)
                {
                    throw new UnauthorizedAccessException(
                        "A slave with the same address (" + slave.Address.ToString() + ") is already listening on the port " + portName);
                }

                return ssp;
            }

            internal static object GetSerialPortParameter(string portName, SerialParameter parameter)
            {
                SharedPorts.TryGetValue(portName, out SharedSerialPort ssp);
                if (ssp == null)
                    throw new ArgumentException("Unmanaged port.");

                switch (parameter)
                {
                    case SerialParameter.Parity: return ssp.sp.Parity;
                    case SerialParameter.BaudRate: return ssp.sp.BaudRate;
                    case SerialParameter.DataBits: return ssp.sp.DataBits;
                    case SerialParameter.StopBits: return ssp.sp.StopBits;
                    default: throw new ArgumentException("Invalid serial parameter.");
                }
            }

            /// <summary>
            /// value must be the type the parameter expects, such as Parity, or int for BaudRate;
            /// any other type makes the cast throw InvalidCastException.
            /// </summary>
            internal static void SetSerialPortParameter(string portName, SerialParameter parameter, object value)
            {
                SharedPorts.TryGetValue(portName, out SharedSerialPort ssp);

                if (ssp == null)
                    throw new ArgumentException("Unmanaged port.");

                switch (parameter)
                {
                    case SerialParameter.Parity: ssp.sp.Parity = (Parity)value; break;
                    case SerialParameter.BaudRate: ssp.sp.BaudRate = (int)value; break;
                    case SerialParameter.DataBits: ssp.sp.DataBits = (int)value; break;
                    case SerialParameter.StopBits: ssp.sp.StopBits = (StopBits)value; break;
                    default: throw new ArgumentException("Invalid serial parameter.");
                }
            }
            #endregion

            internal void Write(byte[] buffer, int offset, int count, int address)
            {
                sp.Write(buffer, offset, count);
            }

            /// <summary>
            /// Reads everything currently buffered and passes it to all attached slaves. A read
            /// failure drops that chunk without raising any event.
            /// </summary>
            private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                // Reject end-of-file marker.
                if (e.EventType == SerialData.Eof)
                    return;

                try
                {
                    int length = sp.BytesToRead;
                    var buffer = new byte[length];
                    int size = sp.Read(buffer, 0, length);
                    DataReceived?.Invoke(this, buffer, size);
                }
                catch (Exception) { /* Resolve frame irregularity, consider frame not received. */ }
            }

            private void OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
            {
                ErrorReceived?.Invoke(this, e.EventType);
            }
        }
    }
}
