/*
 * Holds one contiguous block of Modbus values of a single register type. The block is addressed
 * from startAddress up to an inclusive endAddress, which is derived from the value count. Reads
 * and writes check the address and then use address minus startAddress as the index. SetValue and
 * SetValues pass every value through AdaptedValue, so coil and discrete-input blocks hold only 0
 * or 1. The slave uses instances both as its stored maps and as request descriptors, whose ranges
 * InRange tests against those maps.
 */
using System;

namespace ModbusSerialSlave
{
    internal class ModbusDataUnit
    {
        /*
         * ==================================
         *        ->    Public    <-
         * ==================================
         */

        public enum RegisterType
        {
            DiscreteInputs,
            Coils,
            InputRegisters,
            HoldingRegisters
        }

        public RegisterType registerType { get; set; } = RegisterType.HoldingRegisters;

        public ushort startAddress { get; set; } = 0;

        /// <summary>
        /// Inclusive last address. Only SetValues and the count constructor recompute it, so
        /// assigning startAddress afterwards leaves it unchanged.
        /// </summary>
        internal ushort endAddress { get; private set; } = 0;

        /// <summary>
        /// Indexed by address minus startAddress; null when no values were given.
        /// </summary>
        public ushort[] values { get; internal set; } = null;

        public int valuesCount { get; private set; } = 0;

        public ModbusDataUnit(RegisterType registerType, ushort startAddress, ushort[] values)
        {
            this.registerType = registerType;
            this.startAddress = startAddress;

            SetValues(values);
        }

        /// <summary>
        /// Describes a range without storing values. values stays null, so IsAddressValid and
        /// GetValue reject every address until values is assigned. Example: start 100 with count 10
        /// gives endAddress 109.
        /// </summary>
        public ModbusDataUnit(RegisterType registerType, ushort startAddress, int valuesCount) : this(registerType, startAddress, null)
        {
            this.valuesCount = valuesCount;
            UpdateEndAddress();
        }

        public bool GetValue(ushort address, out ushort value)
        {
            if (IsAddressValid(address))
            {
                value = values[address - startAddress];
                return true;
            }

            value = 0;
            return false;
        }

        public bool SetValue(ushort address, ushort value)
        {
            return SetValue(address, value, out _);
        }

        /// <summary>
        /// dataChanged is true only when the adapted value differs from the stored one. For a coil
        /// already at 1, writing 0xFF00 adapts to 1, so dataChanged stays false while the call
        /// still returns true.
        /// </summary>
        internal bool SetValue(ushort address, ushort value, out bool dataChanged)
        {
            dataChanged = false;
            if (IsAddressValid(address))
            {
                ushort adaptedValue = AdaptedValue(value);

                if(values[address - startAddress] != adaptedValue)
                {
                    dataChanged = true;
                    values[address - startAddress] = adaptedValue;
                }

                return true;
            }

            return false;
        }

        public void SetValues(ushort[] newValues, ushort offset = 0, int length = -1)
        {
            // If new values are null : do not accept new values, flush existing, set endaddress and value counts to 0.
            // If length isn't specified and values is not null.
            if (newValues != null)
            {
                // A length of -1 takes the rest of the array. For 10 values with offset 4, length
                // is 6 and max is 9, so indices 4..9 are copied into values[0..5].
                if (length == -1)
                    length = newValues.Length - offset;

                int max = offset + length - 1;
                if (length <= 0 || max >= newValues.Length)
                    throw new ArgumentOutOfRangeException("Invalid offset or length.");

                if (length > 65536)
                    throw new ArgumentOutOfRangeException("Can't have more than 65536 value within a Modbus register.");

                // Re-create values.
                values = new ushort[length];

                // Copy values from array.
                for (int i = offset; i <= max; i++)
                    values[i - offset] = AdaptedValue(newValues[i]);
            }
            else values = null;

            // The counts are reset first, so a null input leaves an empty unit with endAddress 0.
            valuesCount = 0;
            endAddress = 0;

            // Update end address.
            if (newValues != null && newValues.Length != 0)
            {
                valuesCount = length;
                UpdateEndAddress();
            }
        }

        private void UpdateEndAddress()
        {
            // The sum is computed as an int and then clamped. Start 65530 with 10 values gives
            // 65539, which is stored as 65535.
            endAddress = (ushort)Math.Min(startAddress + valuesCount - 1, ushort.MaxValue);
        }

        internal bool IsAddressValid(ushort address)
        {
            // Both bounds are inclusive.
            return (values != null && values.Length != 0 && address >= startAddress && address <= endAddress);
        }

        internal ushort AdaptedValue(ushort value)
        {
            // Coils and Discrete Inputs are boolean data : their registers values can only be equal to 0 or 1.
            if (value > 1 && (registerType == RegisterType.Coils || registerType == RegisterType.DiscreteInputs))
                return 1;
            return value;
        }

        /// <summary>
        /// True when rangeUnit's address span lies inside dataUnit's. Only dataUnit needs values,
        /// so a request built with the count constructor can be tested.
        /// </summary>
        internal static bool InRange(ModbusDataUnit dataUnit, ModbusDataUnit rangeUnit)
        {
            return ((dataUnit != null && rangeUnit != null && dataUnit.values != null) &&
                (rangeUnit.startAddress >= dataUnit.startAddress && rangeUnit.endAddress <= dataUnit.endAddress));
        }

        internal static RegisterType RegisterTypeFromFunction(ModbusFunction func)
        {
            switch (func)
            {
                case ModbusFunction.ReadCoils:
                case ModbusFunction.WriteSingleCoil:
                case ModbusFunction.WriteMultipleCoils: return RegisterType.Coils;

                case ModbusFunction.ReadDiscreteInputs: return RegisterType.DiscreteInputs;

                case ModbusFunction.ReadInputRegister: return RegisterType.InputRegisters;

                // Holding-register functions and any other function code fall to this default.
                default: return RegisterType.HoldingRegisters;
            }
        }
    }
}
