/*
 * Runs the built program as a separate dotnet process on one end of a SerialLine and sends
 * commands on its standard input. Its output lines are collected asynchronously into a blocking
 * queue and matched against the expected reports. The master end of the line then checks what the
 * slave answers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

namespace ModbusSerialSlave.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the program as its own process, with its standard output read line by line.
        /// </summary>
        private static Process Start(string arguments, BlockingCollection<string> lines)
        {
            // Starts the compiled assembly with the dotnet host, so the tests need dotnet on the
            // path.
            var info = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location + " " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of output and is not queued.
                if (e.Data != null)
                    lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            return process;
        }

        private static void WaitFor(BlockingCollection<string> lines, string expected)
        {
            // Takes lines until one contains the text, waiting up to ten seconds for each. Lines
            // before the match are dropped, so the waits must follow the order of the output.
            while (lines.TryTake(out string line, 10000))
            {
                if (line.Contains(expected))
                    return;
            }
            Assert.Fail("The program did not report " + expected);
        }

        [Fact]
        public void TypedValueIsReadByTheMaster()
        {
            using var line = new SerialLine();
            var lines = new BlockingCollection<string>();
            using Process program = Start(line.SlavePort + " 1 19200", lines);
            WaitFor(lines, "BaudRate: 19200");
            WaitFor(lines, "State: ConnectedState");

            program.StandardInput.WriteLine("set InputRegisters 2 1234");
            WaitFor(lines, "ok");
            // Reads one input register at address 2: the reply holds a byte count of 2 and 0x04D2,
            // which is 1234.
            Assert.Equal(new byte[] { 1, 4, 2, 0x04, 0xD2 }, line.Request(1, 4, 0, 2, 0, 1));

            program.StandardInput.WriteLine("quit");
            WaitFor(lines, "State: UnconnectedState");
            Assert.True(program.WaitForExit(10000));
        }

        [Fact]
        public void InvalidAddressIsReported()
        {
            using var line = new SerialLine();
            var lines = new BlockingCollection<string>();
            using Process program = Start(line.SlavePort + " 0", lines);
            // Address 0 passes the ushort parse, but the slave rejects it, and the program exits
            // after reporting.
            WaitFor(lines, "Invalid slave address");
            Assert.True(program.WaitForExit(10000));
        }
    }
}
