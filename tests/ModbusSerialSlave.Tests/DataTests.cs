using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using EasyModbus;
using Xunit;

namespace ModbusSerialSlave.Tests
{
    /// <summary>
    /// The program's own use of the slave: its data map, serial settings and log.
    /// </summary>
    public class DataTests
    {
        private static readonly ModbusDataUnit.RegisterType Holding = ModbusDataUnit.RegisterType.HoldingRegisters;

        [Fact]
        public void GetDatasReadsAMapThatDoesNotStartAtZero()
        {
            using var line = new SerialLine();
            var slave = new ModbusSlave(line.SlavePort, 1);
            slave.SetMap(new Dictionary<ModbusDataUnit.RegisterType, ModbusDataUnit>
            {
                [Holding] = new ModbusDataUnit(Holding, 100, new ushort[] { 5, 6, 7 })
            });

            Assert.Equal(new ushort[] { 6, 7 }, slave.GetDatas(Holding, 101, 2));
        }
    }
}
