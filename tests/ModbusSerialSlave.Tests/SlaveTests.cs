using System.Collections.Generic;
using Xunit;

namespace ModbusSerialSlave.Tests
{
    /// <summary>
    /// A master's requests on the line, answered by a slave with the map of SerialLine.StartSlave.
    /// </summary>
    public class SlaveTests
    {
        private static readonly ModbusDataUnit.RegisterType Coils = ModbusDataUnit.RegisterType.Coils;
        private static readonly ModbusDataUnit.RegisterType Holding = ModbusDataUnit.RegisterType.HoldingRegisters;

        [Fact]
        public void ReadsReturnTheMapPackedAsItHolds()
        {
            using var line = new SerialLine();
            line.StartSlave(1);

            // Coils 1 0 1 1 0 0 0 1 fill one whole byte; a ninth starts the next.
            Assert.Equal(new byte[] { 1, 1, 1, 0x8D }, line.Request(1, 1, 0, 0, 0, 8));
            Assert.Equal(new byte[] { 1, 1, 2, 0x8D, 0x01 }, line.Request(1, 1, 0, 0, 0, 9));
            Assert.Equal(new byte[] { 1, 2, 1, 0x06 }, line.Request(1, 2, 0, 0, 0, 3));
            Assert.Equal(new byte[] { 1, 3, 4, 0, 0x12, 0, 0 }, line.Request(1, 3, 0, 0, 0, 2));
            Assert.Equal(new byte[] { 1, 4, 4, 0x12, 0x34, 0xAB, 0xCD }, line.Request(1, 4, 0, 0, 0, 2));
        }

        [Fact]
        public void SingleWritesChangeTheMapAndEchoTheRequest()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);
            var written = new List<string>();
            slave.DataWritten += (s, type, address, size) => written.Add(type + " " + address + " " + size);

            Assert.Equal(new byte[] { 1, 6, 0, 1, 1, 2 }, line.Request(1, 6, 0, 1, 1, 2));
            Assert.Equal(new byte[] { 1, 6, 0, 1, 1, 2 }, line.Request(1, 6, 0, 1, 1, 2));
            Assert.Equal(new byte[] { 1, 5, 0, 1, 0xFF, 0 }, line.Request(1, 5, 0, 1, 0xFF, 0));
            Assert.True(slave.GetData(Holding, 1, out ushort register));
            Assert.True(slave.GetData(Coils, 1, out ushort coil));
            Assert.Equal(new ushort[] { 0x0102, 1 }, new[] { register, coil });
            Assert.Equal(new[] { "HoldingRegisters 1 1", "Coils 1 1" }, written);

            Assert.Equal(new byte[] { 1, 0x85, 3 }, line.Request(1, 5, 0, 1, 0x12, 0x34));
            Assert.Equal(new byte[] { 1, 0x86, 2 }, line.Request(1, 6, 0, 10, 0, 1));
        }
    }
}
