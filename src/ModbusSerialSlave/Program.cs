/*
 * Runs a Modbus RTU slave on a serial port until standard input ends or reads quit. Main checks
 * the arguments, builds the slave and applies an optional baud rate. It then gives the slave a map
 * of four zeroed tables and hooks its events before connecting. Console commands then read or
 * write single values of that map while the slave answers a master on the line. Every message goes
 * through Report, so it reaches the console and, when a log file was named, the log.
 */
using System;
using System.Collections.Generic;
using EasyModbus;

namespace ModbusSerialSlave
{
    /// <summary>
    /// Starts a Modbus RTU slave on a serial port and takes typed commands on its data map.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Number of values in each of the four tables of the data map.
        /// </summary>
        private const int MapSize = 100;

        private const string Usage = "Usage: ModbusSerialSlave <portName> <address> [baudRate] [logFile]";

        private const string Commands = "Commands: set <registerType> <address> <value> | get <registerType> <address> | quit";

        public static void Main(string[] args)
        {
            // Starts at zero because the TryParse that fills it only runs when a third argument
            // exists; with two arguments the baud rate is never applied.
            int baudRate = 0;
            if (args.Length < 2 || !ushort.TryParse(args[1], out ushort address) || (args.Length > 2 && !int.TryParse(args[2], out baudRate)))
            {
                Console.WriteLine(Usage);
                return;
            }

            string portName = args[0];
            if (args.Length > 3)
                StoreLogData.Instance.Filename = args[3];

            // A bad address does not throw: the slave comes back with error set, and its text is
            // reported before Main returns, so an address such as 0 ends the program.
            var slave = new ModbusSlave(portName, address);
            if (slave.error != ModbusSlave.Error.NoError)
            {
                Report(slave.errorString);
                return;
            }

            // Serial parameters are set before connect(), which takes its timing from the baud rate.
            if (args.Length > 2)
                ModbusSlave.SetSerialPortParameter(portName, ModbusSlave.SerialParameter.BaudRate, baudRate);
            // Prints every serial setting once, so the applied baud rate can be checked on the
            // console.
            foreach (ModbusSlave.SerialParameter parameter in Enum.GetValues<ModbusSlave.SerialParameter>())
                Report(parameter + ": " + ModbusSlave.GetSerialPortParameter(portName, parameter));

            var map = new Dictionary<ModbusDataUnit.RegisterType, ModbusDataUnit>();
            // Each register type gets its own table of MapSize zeros starting at address 0, so
            // command addresses 0 to 99 are inside the map.
            foreach (ModbusDataUnit.RegisterType type in Enum.GetValues<ModbusDataUnit.RegisterType>())
                map[type] = new ModbusDataUnit(type, 0, new ushort[MapSize]);
            slave.SetMap(map);

            slave.StateChanged += (s, state) => Report("State: " + state);
            slave.ErrorOccurred += (s, error) => Report("Error: " + error + ": " + s.errorString);
            // Prints the written range as the map now holds it, read back through GetDatas.
            slave.DataWritten += (s, registerType, start, size) =>
                Report("Data written: " + registerType + " " + start + ": " + string.Join(" ", s.GetDatas(registerType, start, size)));
            slave.connect();

            string line;
            // Ends on end of input as well as on quit, so a closed input stream still reaches
            // disconnect.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                ushort value = 0;
                // Accepts set with four words and get with three. The type name matches
                // case-insensitively, and IsDefined rejects numeric words that name no defined
                // type. For get, value is reused as the out argument of GetData.
                if (((words.Length == 4 && words[0] == "set" && ushort.TryParse(words[3], out value)) || (words.Length == 3 && words[0] == "get"))
                    && Enum.TryParse(words[1], true, out ModbusDataUnit.RegisterType type) && Enum.IsDefined(type)
                    && ushort.TryParse(words[2], out ushort dataAddress))
                {
                    // The word count tells the two commands apart. SetData and GetData return
                    // false for an address outside the table, which prints failed.
                    if (words.Length == 4)
                        Report(slave.SetData(type, dataAddress, value) ? "ok" : "failed");
                    else if (slave.GetData(type, dataAddress, out value))
                        Report(value.ToString());
                    else Report("failed");
                }
                else Report(Commands);
            }

            slave.disconnect();
        }

        /// <summary>
        /// Writes a line to the console and to the log.
        /// </summary>
        private static void Report(string line)
        {
            Console.WriteLine(line);
            // The log takes each line with the current time; with no log file named, the line is
            // dropped.
            StoreLogData.Instance.Store(line, DateTime.Now);
        }
    }
}
