/*
 * Keeps the slave's four data maps, one per register type, and gives access to them by single
 * address or by range. Every lookup goes through GetSetRegister, which selects the backing field
 * by type through a ref local, so one method both reads and replaces a map. Writes compare each
 * adapted value with the stored one and raise DataWritten only when something changed. Range reads
 * copy values out into new units or arrays instead of handing out the stored array.
 */
using System.Collections.Generic;

namespace ModbusSerialSlave
{
    internal partial class ModbusSlave
    {
        /// <summary>
        /// Replaces the map for each type present in the dictionary; types absent from it keep
        /// their current map.
        /// </summary>
        public void SetMap(Dictionary<ModbusDataUnit.RegisterType, ModbusDataUnit> dataMap)
        {
            foreach (KeyValuePair<ModbusDataUnit.RegisterType, ModbusDataUnit> data in dataMap)
            {
                // Create register in the same space.
                GetSetRegister(data.Key, true, data.Value);
            }
        }

        /// <summary>
        /// Returns false with data 0 when no map exists for the type or the address lies outside
        /// it.
        /// </summary>
        public bool GetData(ModbusDataUnit.RegisterType registerType, ushort address, out ushort data)
        {
            ModbusDataUnit register = GetSetRegister(registerType);

            if (register != null)
                return register.GetValue(address, out data);

            data = 0;
            return false;
        }

        /// <summary>
        /// The returned array belongs to a fresh unit built by GetRegisterRange, so writes to it do
        /// not reach the store.
        /// </summary>
        public ushort[] GetDatas(ModbusDataUnit.RegisterType registerType, ushort address, int len)
        {
            ModbusDataUnit register = GetRegisterRange(registerType, address, len);

            if (register != null)
            {
                return register.values;
            }

            return null;
        }

        public bool GetData(ModbusDataUnit outData)
        {
            ModbusDataUnit register = GetSetRegister(outData.registerType);

            if (ModbusDataUnit.InRange(register, outData))
            {
                // The offset turns the request's start address into an index in the map. With map
                // start 100 and a request starting at 105 for 3 values, map indices 5..7 are
                // copied into outData.
                outData.SetValues(register.values, (ushort)(outData.startAddress - register.startAddress), outData.valuesCount);
                return true;
            }

            return false;
        }

        public bool SetData(ModbusDataUnit.RegisterType registerType, ushort address, ushort data)
        {
            ModbusDataUnit register = GetSetRegister(registerType);

            if (register != null)
            {
                // SetValue returns false for addresses outside the map. DataWritten fires for a
                // single value, and only when that value changed.
                if (register.SetValue(address, data, out bool dataChanged))
                {
                    if (dataChanged)
                    {
                        OnDataWritten(registerType, address, 1);
                    }
                    return true;
                }
            }

            return false;
        }

        public bool SetData(ModbusDataUnit newData)
        {
            ModbusDataUnit register = GetSetRegister(newData.registerType);

            if (ModbusDataUnit.InRange(register, newData))
            {
                // InRange guarantees that every index from startIndex to startIndex + valuesCount
                // - 1 lies inside the map. One DataWritten covers the whole unit's range even when
                // only some values changed, and none is raised when all values already matched.
                int startIndex = newData.startAddress - register.startAddress;
                bool dataChanged = false;

                for (int i = 0; i < newData.valuesCount; i++)
                {
                    ushort value = register.AdaptedValue(newData.values[i]);

                    if (register.values[startIndex + i] != value)
                    {
                        dataChanged = true;
                        register.values[startIndex + i] = value;
                    }
                }

                if (dataChanged)
                {
                    OnDataWritten(register.registerType, newData.startAddress, newData.valuesCount);
                }

                return true;
            }

            return false;
        }

        private ModbusDataUnit coils;
        private ModbusDataUnit discreteInputs;
        private ModbusDataUnit inputRegisters;
        private ModbusDataUnit holdingRegisters;
        private ModbusDataUnit GetSetRegister(ModbusDataUnit.RegisterType registerType, bool set = false, ModbusDataUnit newRegister = null)
        {
            // Starts on holdingRegisters, so HoldingRegisters and any value outside the other
            // three cases select that field. Reassigning the ref local retargets it, and the set
            // branch below writes into the chosen field itself.
            ref ModbusDataUnit register = ref holdingRegisters;

            switch (registerType)
            {
                case ModbusDataUnit.RegisterType.DiscreteInputs: register = ref discreteInputs; break;
                case ModbusDataUnit.RegisterType.Coils: register = ref coils; break;
                case ModbusDataUnit.RegisterType.InputRegisters: register = ref inputRegisters; break;
            }

            if (set)
                register = newRegister;

            return register;
        }

        private ModbusDataUnit GetRegisterRange(ModbusDataUnit.RegisterType registerType, ushort start, int len)
        {
            // A type with no map has no values.
            if (GetSetRegister(registerType) == null)
                return null;

            // Map values are copied at index start minus the map's start plus i. For example, map
            // start 10 with start 12 and len 3 reads map indices 2..4.
            ModbusDataUnit register = new ModbusDataUnit(registerType, start, len);
            register.values = new ushort[len];

            if (registerType == ModbusDataUnit.RegisterType.DiscreteInputs)
            {
                for (int i = 0; i < len; i++)
                {
                    register.values[i] = discreteInputs.values[start - discreteInputs.startAddress + i];
                }
            }
            else if (registerType == ModbusDataUnit.RegisterType.Coils)
            {
                for (int i = 0; i < len; i++)
                {
                    register.values[i] = coils.values[start - coils.startAddress + i];
                }
            }
            else if (registerType == ModbusDataUnit.RegisterType.InputRegisters)
            {
                for (int i = 0; i < len; i++)
                {
                    register.values[i] = inputRegisters.values[start - inputRegisters.startAddress + i];
                }
            }
            else if (registerType == ModbusDataUnit.RegisterType.HoldingRegisters)
            {
                for (int i = 0; i < len; i++)
                {
                    register.values[i] = holdingRegisters.values[start - holdingRegisters.startAddress + i];
                }
            }

            return register;
        }

        private void OnDataWritten(ModbusDataUnit.RegisterType registerType, ushort address, int size)
        {
            DataWritten?.Invoke(this, registerType, address, size);
        }
    }
}
