namespace ModbusSerialSlave
{
    /// <summary>
    /// Values are the codes sent on the wire, so they must not be renumbered.
    /// </summary>
    internal enum ModbusFunction : int
    {
        ReadCoils = 0x01,       // read coils
        ReadDiscreteInputs = 0x02,      // read discrete inputs
        ReadHoldingRegisters = 0x03,    // read holding registers
        ReadInputRegister = 0x04,       // read input registers
        ReadWriteMultipleRegisters = 0x17, // read and write multiple registers
        WriteSingleCoil = 0x05,     // write single coil
        WriteMultipleCoils = 0x0F,  // write multiple coils
        WriteSingleRegister = 0x06, // write single holding register
        WriteMultipleRegisters = 0x10,  // write multiple registers
        MaskWriteRegister = 0x16    // mask write single register
    }


    internal enum ModbusException : int
    {
        IllegalFunction = 0x01,
        IllegalDataAddress = 0x02,
        IllegalDataValue = 0x03,
        ServerDeviceFailure = 0x04,
        Acknowledge = 0x05,
        ServerDeviceBusy = 0x06
    }

    internal static class ModbusConstants
    {
        public const ushort MIN_SLAVE_ADDRESS = 0x0001;         // minimum slave address
        /// <summary>
        /// 0xF7 is 247, the highest individual slave address.
        /// </summary>
        public const ushort MAX_SLAVE_ADDRESS = 0x00F7;         // maximum slave address
        public const ushort MAX_DATA_ADDRESS = 0xFFFF;          // maximum address of data accessible to the slave

        public const int HIGH_BAUD_RATE_THRESHOLD = 19200;      // baud rate above which we use constants stated in the Modbus over serial line specification 
        public const double HIGH_BAUD_RATE_CHAR_TIME_UNIT_MSEC = 0.25;  // counting units used for timing for Mobus frame decoding
        public const double LOW_BAUD_RATE_CHAR_TIME_FACTOR = 5500;  // factor used for calculating character processing time

        /// <summary>
        /// At the 0.25 ms unit, 3 and 7 units come to 0.75 ms and 1.75 ms.
        /// </summary>
        public const byte TIMER_1_5 = 3;                // 1.5 character times (11 bits * 1.5 = 16.5 bit times)
        public const byte TIMER_3_5 = 7;                // 3.5 character times (11 bits * 3.5 = 38.5 bit times)

        // limits or PDU sizes (in bytes, including CRC) and operation bit and register counts
        public const ushort MIN_READ_COUNT = 1;                     // minimum read count
        public const ushort MAX_READ_BIT_COUNT = 2000;              // maximum number of bits returned by read operation
        /// <summary>
        /// 125 registers are 250 data bytes; with function code and byte count the response PDU is
        /// 252 bytes.
        /// </summary>
        public const ushort MAX_READ_REG_COUNT = 125;               // maximum number of registers returned by read operation
        /// <summary>
        /// 0x07B0 is 1968 bits, packed into 246 bytes.
        /// </summary>
        public const ushort MAX_WRITE_BIT_COUNT = 0x07B0;           // maximum number of bites witten in write opperation
        /// <summary>
        /// 0x7B is 123 registers, also 246 data bytes.
        /// </summary>
        public const ushort MAX_WRITE_REG_COUNT = 0x7B;             // maximum number or registers written in write operation
    }
}
