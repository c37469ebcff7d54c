/*
 * Test harness that runs the terminal and Python unit scripts as child processes in a fresh
 * temporary folder and collects their standard output line by line. Terminal output goes into one
 * buffer that is read through a cursor, so Until and Rest consume it in order and each search
 * looks only at text after the previous match. Unit output goes into a second buffer that
 * UntilDevice searches in full each time. Connected starts unit A before the terminal so that its
 * link exists when the terminal lists ports. Dispose kills every started process tree, waits for
 * all of them, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// the stand-ins and the terminal's timing need the machine to themselves
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoLor.Tests
{
    /// <summary>
    ///     Runs the built terminal as a child process beside stand-in units (stubs/device.py) in a temporary working folder.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Every process that Run starts, so that Dispose can kill them and wait for them.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// The terminal's output, one '\n' per line. It is locked because OutputDataReceived
        /// appends on another thread while tests read it.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Output of all the units, shared by every Device call.
        /// </summary>
        private readonly StringBuilder _deviceOutput = new StringBuilder();
        /// <summary>
        /// Null until Start is called, so Send, Signal and Exit need Start first.
        /// </summary>
        private Process _program;
        /// <summary>
        /// Index in _output up to which Until or Rest has already consumed text.
        /// </summary>
        private int _cursor;

        public Terminal()
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets its own
            // folder.
            Folder = Path.Combine(Path.GetTempPath(), "serialterminal" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        /// <summary>
        ///     Starts unit A at 19200 baud on COM7, then the terminal connected to it.
        /// </summary>
        public static Terminal Connected(params string[] wrapper)
        {
            var terminal = new Terminal();
            try
            {
                terminal.Device("COM7", "A", 19200);
                terminal.Start(wrapper);
                terminal.Connect();
                return terminal;
            }
            catch
            {
                // The caller never receives the instance when a step fails, so the processes
                // already started are killed and the folder removed here before rethrowing.
                terminal.Dispose();
                throw;
            }
        }

        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder to the first folder that holds
                // stubs/device.py.
                var folder = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "stubs", "device.py")))
                    folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return folder;
            }
        }

        /// <summary>
        ///     Starts a stand-in unit linked as ./port in the working folder and waits until it serves.
        /// </summary>
        public void Device(string port, string id, int baud)
        {
            // Arguments are port, id, baud rate and the version the unit reports; the bootload
            // test expects "A VERSION 1v2.3".
            Run(_deviceOutput, "python3", Path.Combine(Root, "stubs", "device.py"), port, id, baud.ToString(), "1v2.3");
            // The buffer is shared, so waiting for this port's own text tells the units apart when
            // more than one runs.
            UntilDevice("on ./" + port);
        }

        /// <summary>
        ///     Starts the terminal, under the given wrapper command if any.
        /// </summary>
        public void Start(params string[] wrapper)
        {
            // The wrapper words come first so that a command such as env or unshare runs dotnet.
            // With no wrapper, "dotnet" becomes the executable. The path is the assembly that
            // holds SerialTransactor.
            _program = Run(_output, wrapper.Concat(new[] { "dotnet", typeof(SerialTransactor).Assembly.Location }).ToArray());
        }

        public void Send(string line)
        {
            _program.StandardInput.WriteLine(line);
        }

        public void Connect()
        {
            // Answers 7 and 19200, which fit unit A as Connected starts it.
            Until("COM Port: ");
            Send("7");
            Until("Baud Rate: ");
            Send("19200");
            Until("Serial connection successfully opened");
        }

        /// <summary>
        ///     Waits until the terminal prints the text and returns what it printed up to its end.
        /// </summary>
        public string Until(string text, int seconds = 30)
        {
            string printed = null;
            var found = Await(() =>
            {
                lock (_output)
                {
                    // Searching from _cursor keeps text that was already matched from matching
                    // again; the comparison is ordinal.
                    var index = _output.ToString().IndexOf(text, _cursor, StringComparison.Ordinal);
                    if (index < 0)
                        return false;
                    // For example, with the cursor at 10, a match at 40 and text of length 5,
                    // printed gets 35 characters and the cursor moves to 45.
                    printed = _output.ToString(_cursor, index + text.Length - _cursor);
                    _cursor = index + text.Length;
                    return true;
                }
            }, seconds);
            // On a timeout the message carries the whole output, not just the part after the
            // cursor.
            Assert.True(found, $"The terminal did not print \"{text}\" within {seconds} s. It printed:\n{_output}");
            return printed;
        }

        /// <summary>
        ///     Waits for the given time and returns what the terminal printed meanwhile.
        /// </summary>
        public string Rest(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            lock (_output)
            {
                // Takes everything after the cursor and moves the cursor to the end, so the next
                // Until sees only later output.
                var printed = _output.ToString(_cursor, _output.Length - _cursor);
                _cursor = _output.Length;
                return printed;
            }
        }

        public void UntilDevice(string text)
        {
            // No cursor here, so text printed before the call also counts.
            Assert.True(Await(() => { lock (_deviceOutput) return _deviceOutput.ToString().Contains(text); }, 30),
                $"No stand-in printed \"{text}\". They printed:\n{_deviceOutput}");
        }

        public void Signal(string name)
        {
            // Runs the kill command with a named signal such as -INT against the process started
            // by Start, and waits only for kill itself.
            Process.Start("kill", $"-{name} {_program.Id}").WaitForExit();
        }

        public int Exit()
        {
            // Allows 10 s for the program to exit after the test asks it to.
            Assert.True(_program.WaitForExit(10000), "The terminal did not exit.");
            return _program.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) takes the whole tree, such as dotnet under a wrapper, and only processes
            // still running are killed.
            foreach (var process in _processes.Where(x => !x.HasExited))
                process.Kill(true);
            // Every process is awaited before the folder is deleted.
            foreach (var process in _processes)
                process.WaitForExit();
            Directory.Delete(Folder, true);
        }

        private Process Run(StringBuilder output, params string[] command)
        {
            // The first word is the executable. Each remaining word goes into ArgumentList on its
            // own, so no quoting is needed.
            var info = new ProcessStartInfo(command[0])
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in command.Skip(1))
                info.ArgumentList.Add(argument);
            // HOME points at the temporary folder, so anything the children keep under their home
            // directory stays in it.
            info.Environment["HOME"] = Folder;

            var process = new Process { StartInfo = info };
            // At end of stream Data is null; Append of null adds nothing, so one more '\n' is
            // added.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                    output.Append(e.Data).Append('\n');
            };
            process.Start();
            // Asynchronous reading can only begin once the process has started.
            process.BeginOutputReadLine();
            _processes.Add(process);
            return process;
        }

        private static bool Await(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so a condition that becomes true at the
            // deadline still passes. The loop polls every 20 ms.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
