using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusSerialSlave.Tests
{
    /// <summary>
    /// A serial line played by a socat pair of pseudo-terminals, with a Modbus RTU master on its master end.
    /// </summary>
    internal sealed class SerialLine : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("modbus").FullName;
        private readonly Process socat;
        private readonly SerialPort master;

        public string SlavePort { get { return Path.Combine(folder, "slave"); } }

        public SerialLine()
        {
            string masterPort = Path.Combine(folder, "master");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={SlavePort} pty,raw,echo=0,link={masterPort}");
            for (int i = 0; i < 100 && !(File.Exists(SlavePort) && File.Exists(masterPort)); i++)
                Thread.Sleep(50);
            master = new SerialPort(masterPort);
            master.Open();
        }

        /// <summary>
        /// Sends a frame with its CRC and returns the reply without its CRC, or null when none comes in two seconds.
        /// </summary>
        public byte[] Request(params byte[] frame)
        {
            ushort crc = Crc(frame, frame.Length);
            return Send([.. frame, (byte)(crc & 0xFF), (byte)(crc >> 8)]);
        }

        /// <summary>
        /// Sends the bytes as they are and returns the reply without its CRC, or null when none comes in two seconds.
        /// </summary>
        public byte[] Send(byte[] bytes)
        {
            master.DiscardInBuffer();
            master.Write(bytes, 0, bytes.Length);

            var reply = new List<byte>();
            try
            {
                master.ReadTimeout = 2000;
                while (true)
                {
                    reply.Add((byte)master.ReadByte());
                    master.ReadTimeout = 100;
                }
            }
            catch (TimeoutException)
            {
            }

            if (reply.Count == 0)
                return null;
            Assert.True(reply.Count > 2, "Reply too short.");
            Assert.Equal(Crc(reply.ToArray(), reply.Count - 2), (ushort)(reply[^2] | (reply[^1] << 8)));
            return reply.GetRange(0, reply.Count - 2).ToArray();
        }

        /// <summary>
        /// Starts a slave on the line with a small map in each table, connected.
        /// </summary>
        public ModbusSlave StartSlave(ushort address)
        {
            var slave = new ModbusSlave(SlavePort, address);
            slave.SetMap(new Dictionary<ModbusDataUnit.RegisterType, ModbusDataUnit>
            {
                [ModbusDataUnit.RegisterType.Coils] = new ModbusDataUnit(ModbusDataUnit.RegisterType.Coils, 0, new ushort[] { 1, 0, 1, 1, 0, 0, 0, 1, 1 }),
                [ModbusDataUnit.RegisterType.DiscreteInputs] = new ModbusDataUnit(ModbusDataUnit.RegisterType.DiscreteInputs, 0, new ushort[] { 0, 1, 1 }),
                [ModbusDataUnit.RegisterType.InputRegisters] = new ModbusDataUnit(ModbusDataUnit.RegisterType.InputRegisters, 0, new ushort[] { 0x1234, 0xABCD }),
                [ModbusDataUnit.RegisterType.HoldingRegisters] = new ModbusDataUnit(ModbusDataUnit.RegisterType.HoldingRegisters, 0, new ushort[] { 0x12, 0, 0, 0, 0, 0, 0, 0, 0, 0 })
            });
            Connect(slave);
            return slave;
        }

        /// <summary>
        /// Connects the slave and waits for its connected state.
        /// </summary>
        public static void Connect(ModbusSlave slave)
        {
            using var connected = new ManualResetEventSlim();
            ModbusSlave.StateChangedEventHandler handler = (s, state) =>
            {
                if (state == ModbusSlave.State.ConnectedState)
                    connected.Set();
            };
            slave.StateChanged += handler;
            Assert.True(slave.connect());
            Assert.True(connected.Wait(5000), "The slave did not connect.");
            slave.StateChanged -= handler;
        }

        private static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        public void Dispose()
        {
            master.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
