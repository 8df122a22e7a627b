/*
 * Drives a slave started by SerialLine.StartSlave with raw RTU frames from the master end. Each
 * frame is the address, the function code, then big-endian start and count or value, with Request
 * adding the CRC. Replies are compared without their CRC; an exception reply carries the function
 * code plus 0x80 and one exception code. Some tests also read the map through the slave's API or
 * record its events, to check that a request on the line reached the same map.
 */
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
            // Nine coils need two bytes; the ninth coil is bit 0 of the second byte, and the
            // unused high bits are 0.
            Assert.Equal(new byte[] { 1, 1, 2, 0x8D, 0x01 }, line.Request(1, 1, 0, 0, 0, 9));
            // Discrete inputs 0 1 1 set bits 1 and 2, giving 0x06.
            Assert.Equal(new byte[] { 1, 2, 1, 0x06 }, line.Request(1, 2, 0, 0, 0, 3));
            // Registers go out high byte first: 0x0012, then 0.
            Assert.Equal(new byte[] { 1, 3, 4, 0, 0x12, 0, 0 }, line.Request(1, 3, 0, 0, 0, 2));
            Assert.Equal(new byte[] { 1, 4, 4, 0x12, 0x34, 0xAB, 0xCD }, line.Request(1, 4, 0, 0, 0, 2));
        }

        [Fact]
        public void ReadsOutsideTheLimitsOrTheMapGetExceptions()
        {
            using var line = new SerialLine();
            line.StartSlave(1);

            // Function 3 with a count of 0 or of 126 gets exception 3, so the test expects counts
            // from 1 to 125 only.
            Assert.Equal(new byte[] { 1, 0x83, 3 }, line.Request(1, 3, 0, 0, 0, 0));
            Assert.Equal(new byte[] { 1, 0x83, 3 }, line.Request(1, 3, 0, 0, 0, 126));
            // A request for 2001 coils, 0x07D1, is also refused with exception 3.
            Assert.Equal(new byte[] { 1, 0x81, 3 }, line.Request(1, 1, 0, 0, 0x07, 0xD1));
            // The input table holds two registers, so two from address 1 passes the count check
            // but reaches past the map and gets exception 2.
            Assert.Equal(new byte[] { 1, 0x84, 2 }, line.Request(1, 4, 0, 1, 0, 2));
            // A range that runs past address 0xFFFF is outside the map too.
            Assert.Equal(new byte[] { 1, 0x83, 2 }, line.Request(1, 3, 0xFF, 0xFF, 0, 2));
        }

        [Fact]
        public void SingleWritesChangeTheMapAndEchoTheRequest()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);
            var written = new List<string>();
            slave.DataWritten += (s, type, address, size) => written.Add(type + " " + address + " " + size);

            // Function 6 writes 0x0102 to register 1 and echoes the frame; the same write is sent
            // twice.
            Assert.Equal(new byte[] { 1, 6, 0, 1, 1, 2 }, line.Request(1, 6, 0, 1, 1, 2));
            Assert.Equal(new byte[] { 1, 6, 0, 1, 1, 2 }, line.Request(1, 6, 0, 1, 1, 2));
            // Function 5 with 0xFF00 turns coil 1 on.
            Assert.Equal(new byte[] { 1, 5, 0, 1, 0xFF, 0 }, line.Request(1, 5, 0, 1, 0xFF, 0));
            Assert.True(slave.GetData(Holding, 1, out ushort register));
            Assert.True(slave.GetData(Coils, 1, out ushort coil));
            Assert.Equal(new ushort[] { 0x0102, 1 }, new[] { register, coil });
            // Three writes left two events, so the test expects the repeated write with an
            // unchanged value to raise no DataWritten.
            Assert.Equal(new[] { "HoldingRegisters 1 1", "Coils 1 1" }, written);

            // A coil value other than 0xFF00 gets exception 3.
            Assert.Equal(new byte[] { 1, 0x85, 3 }, line.Request(1, 5, 0, 1, 0x12, 0x34));
            // Register 10 is past the ten holding registers, so the write gets exception 2.
            Assert.Equal(new byte[] { 1, 0x86, 2 }, line.Request(1, 6, 0, 10, 0, 1));
        }

        [Fact]
        public void MultipleWritesChangeTheMapAndAnswerTheirRange()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);

            // Function 15 writes three coils from address 4 with one data byte, 0x03, whose bits 0
            // to 2 are 1 1 0; the reply repeats start and count.
            Assert.Equal(new byte[] { 1, 0x0F, 0, 4, 0, 3 }, line.Request(1, 0x0F, 0, 4, 0, 3, 1, 0x03));
            // Function 16 writes two registers from address 2 with four data bytes, 0x0005 and
            // 0x0006.
            Assert.Equal(new byte[] { 1, 0x10, 0, 2, 0, 2 }, line.Request(1, 0x10, 0, 2, 0, 2, 4, 0, 5, 0, 6));
            var coils = new ModbusDataUnit(Coils, 4, 3);
            var registers = new ModbusDataUnit(Holding, 2, 2);
            Assert.True(slave.GetData(coils) && slave.GetData(registers));
            Assert.Equal(new ushort[] { 1, 1, 0 }, coils.values);
            Assert.Equal(new ushort[] { 5, 6 }, registers.values);

            // A byte count of 3 for two registers gets exception 3.
            Assert.Equal(new byte[] { 1, 0x90, 3 }, line.Request(1, 0x10, 0, 2, 0, 2, 3, 0, 5, 0, 6));
            // Registers 9 and 10 run past the table, so the write gets exception 2.
            Assert.Equal(new byte[] { 1, 0x90, 2 }, line.Request(1, 0x10, 0, 9, 0, 2, 4, 0, 5, 0, 6));
        }

        [Fact]
        public void MaskWriteCombinesTheMasks()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);

            // Function 22 on register value 0x0012, with AND mask 0x00F2 and OR mask 0x0025, gives
            // (0x12 AND 0xF2) OR (0x25 AND NOT 0xF2) = 0x12 OR 0x05 = 0x17; the reply echoes the
            // request.
            Assert.Equal(new byte[] { 1, 0x16, 0, 0, 0, 0xF2, 0, 0x25 }, line.Request(1, 0x16, 0, 0, 0, 0xF2, 0, 0x25));
            Assert.True(slave.GetData(Holding, 0, out ushort value));
            Assert.Equal(0x17, value);
        }

        [Fact]
        public void FramesNotForThisSlaveGetNoReplyAndUnknownFunctionsAnException()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);

            // No slave on this line has address 2, so nothing answers within the two seconds.
            Assert.Null(line.Request(2, 3, 0, 0, 0, 1));
            // Send puts these bytes out unchanged, without a CRC computed by Request; the test
            // expects no reply.
            Assert.Null(line.Send(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0B }));
            // Address 0 is broadcast, and a read sent to it gets no reply.
            Assert.Null(line.Request(0, 3, 0, 0, 0, 1));
            // A broadcast write is done but not answered.
            Assert.Null(line.Request(0, 6, 0, 1, 0, 0x37));
            Assert.True(slave.GetData(Holding, 1, out ushort value));
            Assert.Equal(0x37, value);
            // Function 0x17 gets exception 1; 0x97 is 0x17 plus 0x80.
            Assert.Equal(new byte[] { 1, 0x97, 1 }, line.Request(1, 0x17, 0, 0, 0, 1));
        }

        [Fact]
        public void SlavesShareAPortByAddress()
        {
            using var line = new SerialLine();
            line.StartSlave(1);
            line.StartSlave(2);

            // Two slaves on one port each answer only frames with their own address, from separate
            // copies of the same map.
            Assert.Equal(new byte[] { 1, 4, 2, 0x12, 0x34 }, line.Request(1, 4, 0, 0, 0, 1));
            Assert.Equal(new byte[] { 2, 4, 2, 0x12, 0x34 }, line.Request(2, 4, 0, 0, 0, 1));

            // A second slave with an address already used on the port gets a connection error
            // whose text names the address.
            var twin = new ModbusSlave(line.SlavePort, 1);
            Assert.Equal(ModbusSlave.Error.ConnectionError, twin.error);
            Assert.Contains("same address (1)", twin.errorString);
            // Addresses 0 and 248 are refused as configuration errors, so the test expects
            // addresses 1 to 247 only.
            Assert.Equal(ModbusSlave.Error.ConfigurationError, new ModbusSlave(line.SlavePort, 0).error);
            Assert.Equal(ModbusSlave.Error.ConfigurationError, new ModbusSlave(line.SlavePort, 248).error);
        }

        [Fact]
        public void DisconnectStopsTheAnswersAndConnectBringsThemBack()
        {
            using var line = new SerialLine();
            ModbusSlave slave = line.StartSlave(1);
            var states = new List<ModbusSlave.State>();
            slave.StateChanged += (s, state) => states.Add(state);

            // While disconnected the slave does not answer; connecting again brings back answers
            // from the same map.
            Assert.True(slave.disconnect());
            Assert.Null(line.Request(1, 4, 0, 0, 0, 1));
            SerialLine.Connect(slave);
            Assert.Equal(new byte[] { 1, 4, 2, 0x12, 0x34 }, line.Request(1, 4, 0, 0, 0, 1));
            // The recorded states cover both transitions: closing then unconnected, then
            // connecting then connected.
            Assert.Equal(
                new[] { ModbusSlave.State.ClosingState, ModbusSlave.State.UnconnectedState, ModbusSlave.State.ConnectingState, ModbusSlave.State.ConnectedState },
                states);
        }
    }
}
