/*
 * Tests the slave's data API directly, without a master. A connected slave from
 * SerialLine.StartSlave, or one holding a custom map, is read and written through SetData, GetData
 * and GetDatas. The static serial-parameter calls are checked against the port the slave opened.
 * The last test writes through the StoreLogData singleton to a temporary file and then clears its
 * file name.
 */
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
        public void DataApiKeepsToTheMap()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);

            // Writing 5 to a coil reads back as 1, so the test expects coils to be stored as 0 or
            // 1.
            Assert.True(slave.SetData(ModbusDataUnit.RegisterType.Coils, 0, 5));
            Assert.True(slave.GetData(ModbusDataUnit.RegisterType.Coils, 0, out ushort coil));
            Assert.Equal(1, coil);
            // The holding table of StartSlave has ten values, addresses 0 to 9, so address 10
            // fails for both set and get.
            Assert.False(slave.SetData(Holding, 10, 1));
            Assert.False(slave.GetData(Holding, 10, out _));

            // Writes 3 and 4 to addresses 8 and 9, the last two of the table; reading three values
            // from 7 then gives the untouched 0 before them.
            Assert.True(slave.SetData(new ModbusDataUnit(Holding, 8, new ushort[] { 3, 4 })));
            var range = new ModbusDataUnit(Holding, 7, 3);
            Assert.True(slave.GetData(range));
            Assert.Equal(new ushort[] { 0, 3, 4 }, range.values);
            // Starting at 9, two values would need address 10, so a range that crosses the end of
            // the table fails for both write and read.
            Assert.False(slave.SetData(new ModbusDataUnit(Holding, 9, new ushort[] { 1, 2 })));
            Assert.False(slave.GetData(new ModbusDataUnit(Holding, 9, 2)));

            // Values taken from an offset run to the end of the array.
            range.SetValues(new ushort[] { 1, 2, 3 }, 1);
            Assert.Equal(new ushort[] { 2, 3 }, range.values);
        }

        [Fact]
        public void GetDatasReadsAMapThatDoesNotStartAtZero()
        {
            using var line = new SerialLine();
            var slave = new ModbusSlave(line.SlavePort, 1);
            // The only table starts at address 100, so address 101 is its second value; a table
            // type absent from the map gives null rather than an empty array.
            slave.SetMap(new Dictionary<ModbusDataUnit.RegisterType, ModbusDataUnit>
            {
                [Holding] = new ModbusDataUnit(Holding, 100, new ushort[] { 5, 6, 7 })
            });

            Assert.Equal(new ushort[] { 6, 7 }, slave.GetDatas(Holding, 101, 2));
            Assert.Null(slave.GetDatas(ModbusDataUnit.RegisterType.Coils, 0, 1));
        }

        [Fact]
        public void SerialParametersRoundTripOnAManagedPortOnly()
        {
            using var line = new SerialLine();
            line.StartSlave(1);
            // A pseudo-terminal takes no parity and no other data bits than 8.
            var values = new Dictionary<ModbusSlave.SerialParameter, object>
            {
                [ModbusSlave.SerialParameter.BaudRate] = 19200,
                [ModbusSlave.SerialParameter.StopBits] = StopBits.Two
            };

            // Each value set on the port must come back equal from the get, as a boxed int or
            // StopBits.
            foreach (var pair in values)
            {
                ModbusSlave.SetSerialPortParameter(line.SlavePort, pair.Key, pair.Value);
                Assert.Equal(pair.Value, ModbusSlave.GetSerialPortParameter(line.SlavePort, pair.Key));
            }
            // The port name with x appended names no port the slave opened, so both get and set
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => ModbusSlave.GetSerialPortParameter(line.SlavePort + "x", ModbusSlave.SerialParameter.BaudRate));
            Assert.Throws<ArgumentException>(() => ModbusSlave.SetSerialPortParameter(line.SlavePort + "x", ModbusSlave.SerialParameter.BaudRate, 9600));
        }

        [Fact]
        public void LogAppendsStampedLinesAndDropsThemWithoutAFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                StoreLogData.Instance.Filename = file;
                // Lines are appended in day.month.year order, with the hour unpadded and the
                // fraction in hundredths: 60 ms becomes .06 and 170 ms becomes .17.
                StoreLogData.Instance.Store("first", new DateTime(2026, 1, 2, 3, 4, 5, 60));
                StoreLogData.Instance.Store("second", new DateTime(2026, 12, 13, 14, 15, 16, 170));
                Assert.Equal(new[] { "02.01.2026 3:04:05.06 first", "13.12.2026 14:15:16.17 second" }, File.ReadAllLines(file));

                // With no file name, Store must not throw, with or without a time; leaving the
                // name null also keeps this singleton's state out of later tests.
                StoreLogData.Instance.Filename = null;
                StoreLogData.Instance.Store("dropped");
                StoreLogData.Instance.Store("dropped", DateTime.Now);
            }
            finally
            {
                // Runs even when an assertion fails, since the temp file is created before the
                // try.
                File.Delete(file);
            }
        }
    }
}
