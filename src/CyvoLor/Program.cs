/*
 * An interactive serial console that asks for a port and baud rate, opens a SerialPort wrapped in
 * a SerialTransactor, and then passes each console line to ProcessCommand. ProcessCommand matches
 * the line against regex patterns for local commands and forwards any line that matches none of
 * them to the device. Incoming data is printed asynchronously by OnSerialPortDataReceived. The
 * dump, device search and bootload operations unsubscribe that handler while they do
 * request/response exchanges and resubscribe it in a finally block. Static fields carry the shared
 * state: the port, the transactor and the flags that end the command loop, stop cycling and mute
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CyvoLor.Properties;

using static System.Diagnostics.Stopwatch;

namespace CyvoLor
{
    internal class Program
    {
        /// <summary>
        /// The open port used by every handler; Main replaces it on each connect and the disconnect
        /// action sets it to null.
        /// </summary>
        private static SerialPort _serialPort;
        /// <summary>
        /// Wraps the same port object as _serialPort, so baud and timeout changes made through it
        /// apply to the port that the event handler reads.
        /// </summary>
        private static SerialTransactor _serialTransactor;
        /// <summary>
        /// Suffixes appended to the upper-cased unit id in PerformDump, each sent as a table
        /// request; for example, id "a" with "??M*" sends "A??M*".
        /// </summary>
        private static readonly List<string> _dumpCommands = new List<string> { "??M*", "??G*", "??D*", "FPV", "FPC" };
        /// <summary>
        /// Enumerable.Range(5, 250) yields the register numbers 5 through 254, which PerformDump
        /// reads in order until one of its stop rules ends the loop.
        /// </summary>
        private static readonly IEnumerable<int> _baseRegisters = Enumerable.Range(5, 250);
        /// <summary>
        /// Holds parsed register values; PerformDump stops reading registers once it holds 25
        /// entries that are all equal, the same count passed to the constructor here.
        /// </summary>
        private static readonly FixedSizedQueue<int> _queue = new FixedSizedQueue<int>(25);
        private static readonly string _logFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\SerialTerminal_Console_Log.txt";
        /// <summary>
        /// Checked by both WriteLineAndLog and Log, so nothing reaches the file until "toggle
        /// logging" sets it.
        /// </summary>
        private static bool _loggingEnabled = false;
        /// <summary>
        /// Set by the disconnect action; the command loop in Main tests it before each console read
        /// and returns to port selection.
        /// </summary>
        private static bool _reconnect = false;
        /// <summary>
        /// Run flag for RunScript and RunCycle, cleared by Ctrl+Break; both loops test it only at
        /// the head of each pass, so the pass in progress always finishes.
        /// </summary>
        private static bool _isCycling = false;
        /// <summary>
        /// When true, OnSerialPortDataReceived still reads incoming text but does not print or log
        /// it.
        /// </summary>
        private static bool _muteResponse = false;

        /// <summary>
        /// While true, ProcessCommand drops every console line.
        /// </summary>
        private static bool isBootloading = false;
        /// <summary>
        /// Reset before each load so that the first progress event captures a fresh cursor position
        /// into col and row.
        /// </summary>
        private static bool progressNotified = false;
        private static int col = 0;
        private static int row = 0;

        private static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // code page 437 is not built into .NET
            Regex.CacheSize = 16; // cache a maximum of 16 compiled regex (we use near sixteen)
            // The buffer height and window width are set only on Windows, because setting these
            // Console properties elsewhere throws PlatformNotSupportedException.
            if (OperatingSystem.IsWindows())
            {
                Console.BufferHeight = 2000; // buffer out the terminal
                Console.WindowWidth = 142;
            }

            // register a CTRL + C cancel key press handler
            Console.CancelKeyPress += ConsoleOnCancelKeyPress;

            // parse out the current assembly version
            var version = string.Join(".", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.Split('.').Take(3));

            // locate the available comports
            WriteLineAndLog("********************************************************************************");
            WriteLineAndLog("* Serial Terminal V " + version);
            WriteLineAndLog("* Copyright Contoso Devices - 2020 - All rights reserved");
            WriteLineAndLog("* This application will open a raw connection on a specified COM port.");
            WriteLineAndLog("********************************************************************************");
            WriteLineAndLog("");
            WriteLineAndLog("Available Serial Ports on this System:");

            // Each pass lists the ports, opens one and runs the command loop until a disconnect
            // sets _reconnect; the process ends only through "exit".
            while (true)
            {
                // build the queue for the register catch to examine
                for (var i = 0; i < _queue.Count; i++)
                    _queue.Enqueue(-64000 + i);

                // display a list of available comports
                var availablePorts = SerialTransactor.GetPortNames().Select(x => x.Replace("COM", ""));
                // Names are shown and compared with "COM" stripped, so the port COM3 is held as
                // "3".
                foreach (var port in availablePorts)
                    WriteLineAndLog("COM" + port);
                WriteLineAndLog("");

                // ask the user for the info required to initialize serial port
                while (true)
                {
                    WriteLineAndLog("COM Port: ");

                    // Accepts input such as "3" or "COM3 ", because "COM" is removed before
                    // trimming; a lowercase "com3" fails to parse and the prompt repeats.
                    if (!int.TryParse(Console.ReadLine().Replace("COM", "").Trim(), out var comPort))
                    {
                        WriteLineAndLog("Invalid COM port... The COM port must be entered as an integer.");
                        continue;
                    }

                    // The check compares the parsed number's string form, so an entry of "03"
                    // becomes 3 and matches "3".
                    if (!availablePorts.Contains(comPort.ToString()))
                    {
                        WriteLineAndLog($"Invalid COM port... Entered value of {comPort} in not in the list of available COM ports.");
                        continue;
                    }

                    WriteLineAndLog("Baud Rate: ");
                    if (!int.TryParse(Console.ReadLine(), out var baud))
                    {
                        WriteLineAndLog("Baud rate must be an integer.");
                        continue;
                    }

                    // Any failure while opening or during the first send sends control back to the
                    // COM port prompt.
                    try
                    {
                        // attempt to open the serial port
                        _serialPort = new SerialPort("COM" + comPort, baud, Parity.None, SerialTransactor.DefaultDataBits, StopBits.One)
                        {
                            Handshake = Handshake.None,
                            NewLine = "\r"
                        };

                        // Sets a 250 ms read and write timeout; SerialTransactor.Timeout reads
                        // ReadTimeout, so "get timeout" reports 250 until "set timeout" changes
                        // it.
                        _serialPort.ReadTimeout = _serialPort.WriteTimeout = 250;
                        // Code page 437 maps each byte to one character in both directions, so
                        // bytes above 127 survive reads and writes.
                        _serialPort.Encoding = Encoding.GetEncoding(437);


                        // The handler is attached before the transactor opens the port, so data
                        // arriving right after the open is printed.
                        _serialPort.DataReceived += OnSerialPortDataReceived;

                        // use our serial transactor to open a communications method (to also assist in other communications tasks)
                        _serialTransactor = new SerialTransactor(_serialPort);
                        // The SerialTransactor constructor opens the port if it is closed; an open
                        // error or a failure in this empty send lands in the catch blocks below.
                        _serialTransactor.Send("");

                        // notify
                        WriteLineAndLog("");
                        WriteLineAndLog("Serial connection successfully opened");
                        WriteLineAndLog("");
                        break;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        WriteLineAndLog("Access to the specified COM port is denied. It is already open in another program. Please close the COM port and try again. ");
                        continue;
                    }
                    catch (Exception)
                    {
                        WriteLineAndLog("There was an error opening the COM port. Please try again or restart the program.");
                        continue;
                    }
                }

                // process commands
                while (true)
                {
                    // Because Console.ReadLine blocks, a disconnect performed during a command is
                    // seen here right after that command returns.
                    if (_reconnect)
                    {
                        _reconnect = false;
                        break;
                    }

                    // Every console line goes through ProcessCommand, blank ones included.
                    ProcessCommand(Console.ReadLine());
                }
            }
        }

        /// <summary>
        /// Setting Cancel keeps the process alive on both Ctrl+C and Ctrl+Break; only Ctrl+Break
        /// during a script or cycle run has any further effect, which is to stop the run.
        /// </summary>
        private static void ConsoleOnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // enforce other less agressive actions.
            e.Cancel = true;

            // break out of runningCycle if it exists
            if (e.SpecialKey == ConsoleSpecialKey.ControlBreak && _isCycling)
                _isCycling = false;
        }

        /// <summary>
        /// Writes a "Log Created" header the first time the file is missing. With appendTimeStamp
        /// set, every newline in the message becomes " [time]" plus a newline, so "OK\r\n" is
        /// stored as "OK [time]\r\n"; a message with no newline gets no stamp.
        /// </summary>
        private static void Log(string message, bool appendTimeStamp)
        {
            if (!_loggingEnabled)
                return;

            if (appendTimeStamp)
            {
                if (!File.Exists(_logFile))
                    File.AppendAllText(_logFile, "Log Created [" + DateTime.Now + "]" + Environment.NewLine);

                File.AppendAllText(_logFile, message.Replace(Environment.NewLine, " [" + DateTime.Now + "]" + Environment.NewLine));
            }
            else
            {
                if (!File.Exists(_logFile))
                    File.AppendAllText(_logFile, "Log Created [" + DateTime.Now + "]" + Environment.NewLine);

                File.AppendAllText(_logFile, message);
            }
        }

        /// <summary>
        /// Truncates the log to empty, or creates it if absent; exceptions are swallowed, so "clear
        /// log" reports success either way.
        /// </summary>
        private static void ClearLog()
        {
            try
            {
                File.WriteAllText(_logFile, "");
            }
            catch
            {

                // empty intentionally.
            }
        }

        /// <summary>
        /// Runs two phases, register reads and then table dumps. The data handler is detached for
        /// the duration so that replies are taken by the transactor and not also printed by the
        /// event handler.
        /// </summary>
        private static void PerformDump(string id)
        {
            try
            {
                // disable event handling
                _serialPort.DataReceived -= OnSerialPortDataReceived;

                // register catch to locate proper baud rate on terminal only
                var errorCount = 0;
                // A false appendTimeStamp keeps raw device output free of timestamps in the log.
                WriteLineAndLog(Environment.NewLine, false);
                foreach (var register in _baseRegisters)
                {
                    // Five failed reads end the register phase; the failures need not be
                    // consecutive.
                    if (errorCount >= 5)
                        break;

                    try
                    {
                        // For example, id "a" with register 5 sends "A$$R5" with no options and 1
                        // as the third argument.
                        var result = _serialTransactor.Transact($"{id.ToUpper()}$$R{register}", null, 1);
                        WriteLineAndLog(result + Environment.NewLine, false);
                        // Only the text after the last '=' is parsed; a reply of "R5=120" enqueues
                        // 120, and a reply with no number leaves the queue unchanged.
                        if (int.TryParse(result.Split(new[] { '=' }).Last(), out var p))
                            _queue.Enqueue(p);

                        // Ends the register phase once 25 values are queued and every one equals
                        // the first.
                        if (_queue.Count == 25 && _queue.ToArray().All(x => x == _queue.ToArray()[0]))
                            break;
                    }
                    catch
                    {
                        errorCount++;
                    }
                }

                // catch a fresh dump
                errorCount = 0;
                // Resetting the counter keeps errors from the register phase from shortening the
                // table phase.
                foreach (var command in _dumpCommands)
                {
                    if (errorCount >= 5)
                        break;

                    try
                    {
                        WriteLineAndLog(Environment.NewLine, false);
                        WriteLineAndLog(command + Environment.NewLine, false);
                        // For example, id "b" with "FPV" requests "BFPV"; the returned rows are
                        // printed one per line.
                        var result = _serialTransactor.TransactTable(id.ToUpper() + command, null, 0);
                        WriteLineAndLog(string.Join(Environment.NewLine, result), false);
                    }
                    catch
                    {
                        errorCount++;
                    }
                }
            }
            finally
            {
                // Reattaching in finally restores live output even when the dump throws.
                _serialPort.DataReceived += OnSerialPortDataReceived;
                WriteLineAndLog(Environment.NewLine + Environment.NewLine, false);
                WriteLineAndLog("Dump complete." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the text to the console and appends a timestamp and adds the text to the log, if enabled.
        /// </summary>
        /// <param name="text">The content to log.</param>
        private static void WriteLineAndLog(string text, bool appendTimeStamp = true)
        {
            if (_loggingEnabled)
                Log(text + Environment.NewLine, appendTimeStamp);

            Console.WriteLine(text);
        }

        /// <summary>
        /// Writes the text to the console and appends a timestamp and adds the text to the log, if enabled.
        /// </summary>
        /// <param name="text">The content to log.</param>
        private static void WriteAndLog(string text, bool appendTimeStamp = true)
        {
            if (_loggingEnabled)
                Log(text, appendTimeStamp);

            Console.Write(text);
        }

        /// <summary>
        /// Probes every combination of port, baud rate and unit id, and reports each id whose probe
        /// returns without throwing. The finally block then reopens the original port at the
        /// original baud rate and reattaches the data handler.
        /// </summary>
        private static void FindDevices(bool cycleComPorts, bool extendedAsciiSearch)
        {

            // set up the search object
            var baudRates = new List<int> { 19200, 38400, 57600, 9600, 115200 };
            var ids = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray().Select(x => x.ToString()).ToList();
            if (extendedAsciiSearch)
            {
                var encoding = Encoding.GetEncoding(437);
                // In extended mode the ids are the byte values 33 through 255, minus the lowercase
                // letter codes 97 through 122 and five other listed codes, each decoded through
                // code page 437 into a one-character string.
                ids = Enumerable.Range(33, 223).Except(Enumerable.Range(97, 26)).Except(new[] { 42, 43, 45, 61, 64 }).Select(x => encoding.GetString(new[] { (byte)x })).ToList();
            }

            var comPortsToCheck = SerialTransactor.GetPortNames().ToList();

            WriteLineAndLog("Searching for devices @ " + string.Join(",", baudRates) + " baud...");
            // This local hides the static row field used by the progress display; it marks the
            // status line that is redrawn, and found counts the rows below it.
            var row = Console.CursorTop;
            var initialBaud = _serialTransactor.BaudRate;
            var port = _serialTransactor.Port.PortName;

            // Without cycling only the current port is scanned; with cycling the current port is
            // moved to the front, so it is checked first.
            if (!cycleComPorts)
                comPortsToCheck = new List<string> { port };
            else
            {
                comPortsToCheck.Remove(port);
                comPortsToCheck.Insert(0, port);
            }

            // Starting at 1 places the first report one row below the status line; open errors
            // also increment it so their messages stack instead of overlapping.
            var found = 1;
            try
            {
                // A single options list built with a 60 ms span is passed to every probe in the
                // scan.
                var ops = new List<ITransactionOptions>()
                {
                    new CustomTimeoutTransactionOptions(_serialTransactor, TimeSpan.FromMilliseconds(60))
                };

                // Detaching the handler keeps probe replies from being printed as raw output.
                _serialPort.DataReceived -= OnSerialPortDataReceived;

                foreach (var comPort in comPortsToCheck)
                {
                    // SerialPort throws if PortName is set while the port is open, so the port is
                    // closed before each rename.
                    _serialPort.Close();
                    _serialPort.PortName = comPort;

                    try
                    {
                        _serialPort.Open();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Console.SetCursorPosition(0, row + found);
                        WriteLineAndLog(Environment.NewLine + "Unable to open " + comPort + ". It is already open in another application or instance...");
                        found++;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Console.SetCursorPosition(0, row + found);
                        WriteLineAndLog(Environment.NewLine + "An error occured trying to open " + comPort + "... Message: " + ex.Message);
                        found++;
                        continue;
                    }

                    foreach (var baudRate in baudRates)
                    {
                        _serialTransactor.BaudRate = baudRate;
                        // A bare carriage return is sent after each baud change, before the ids
                        // are probed.
                        _serialTransactor.Send("\r");

                        foreach (var id in ids)
                        {
                            try
                            {
                                Console.SetCursorPosition(0, row);
                                // Overwrites the whole status line with spaces before writing the
                                // new status.
                                Console.Write("\r" + new string(' ', Console.WindowWidth) + "\r");
                                Console.Write($"Checking for devices at baud rate: {baudRate} on {comPort}. Searching for id: {id}...");
                                // Any exception from the probe is swallowed and the next id is
                                // tried, so only probes that return count as found devices.
                                _serialTransactor.Transact(id ?? "", ops, 0);
                                found++;
                                Console.SetCursorPosition(0, row + found);
                                WriteLineAndLog($"Found device with unit id {id} @ baud {baudRate} on {comPort}.");
                            }
                            catch { }
                        }
                    }
                }

                // Moves the cursor below the last reported line so that later output does not
                // overwrite the results.
                Console.SetCursorPosition(0, row + found);
                WriteLineAndLog(Environment.NewLine + "Done searching for devices...");
                WriteLineAndLog("");
            }
            finally
            {
                // restore initial settings
                _serialPort.Close();
                // Runs even if the scan threw, reopening the port that was selected before the
                // search.
                _serialPort.PortName = port;
                _serialPort.Open();

                // The baud rate is restored after the reopen, and a carriage return is sent as at
                // the start of each probe round.
                _serialTransactor.BaudRate = initialBaud;
                _serialPort.DataReceived += OnSerialPortDataReceived;
                _serialTransactor.Send("\r");
            }
        }

        /// <summary>
        /// Runs the firmware load synchronously. The flag, the data handler and the three event
        /// subscriptions are all undone in finally, so an exception from Load leaves the terminal
        /// usable.
        /// </summary>
        private static void Bootload(string id, int baud, string filePath)
        {
            var fs = new FirmwareLoadingService(_serialTransactor);

            isBootloading = true;
            progressNotified = false;
            try
            {
                fs.ProgressUpdate += BootloaderOnProgressUpdate;
                fs.NotificationRequested += BootloaderOnNotificationRequested;
                fs.StatusUpdate += BootloaderOnStatusUpdate;

                // Detaching the handler keeps the event thread from consuming bytes that the
                // loading service reads.
                _serialPort.DataReceived -= OnSerialPortDataReceived;

                // The unit id is passed through unchanged; the bootload command supplies null.
                fs.Load(new FileInfo(filePath), baud, id);
            }
            finally
            {
                // reset program state and event handler additions
                isBootloading = false;
                _serialPort.DataReceived += OnSerialPortDataReceived;

                // The handlers are removed from this service instance after every load, whether it
                // succeeded or failed.
                fs.ProgressUpdate -= BootloaderOnProgressUpdate;
                fs.NotificationRequested -= BootloaderOnNotificationRequested;
                fs.StatusUpdate -= BootloaderOnStatusUpdate;
            }
        }

        private static void BootloaderOnStatusUpdate(object sender, string e)
        {
            WriteLineAndLog(e);
        }

        private static void BootloaderOnNotificationRequested(object sender, string e)
        {
            WriteLineAndLog(e);
        }

        /// <summary>
        /// The first event records the cursor position, and each later event rewrites "Progress:
        /// n%..." at that spot; a value of exactly 100 ends the line.
        /// </summary>
        private static void BootloaderOnProgressUpdate(object sender, int e)
        {
            if (!progressNotified)
            {
                col = Console.CursorLeft;
                row = Console.CursorTop;
                progressNotified = true;
            }

            Console.SetCursorPosition(col, row);
            Console.Write($"Progress: {e}%...");

            if (e == 100)
                Console.WriteLine("");
        }

        /// <summary>
        /// Each cycle sends every line of the file in order through SerialPort.WriteLine, which
        /// appends "\r", and sleeps lineDelay ms after each line. The run ends when cycles is
        /// reached or Ctrl+Break clears _isCycling between cycles; a cycles value of 0 sends
        /// nothing.
        /// </summary>
        private static void RunScript(string path, int lineDelay, int cycles, bool mute)
        {
            if (!File.Exists(path))
            {
                WriteLineAndLog("Unable to find file at location: " + path + ". Unable to run script.");
                return;
            }

            var lines = File.ReadAllLines(path);
            var c = 0;
            _isCycling = true;
            _muteResponse = mute;
            var sw = StartNew();

            // c counts finished cycles and is reported at the end; cycle numbers printed during
            // the run start at 0.
            for (; c < cycles && _isCycling; c++)
            {
                var l = 1; // track line number
                foreach (var line in lines)
                {
                    try
                    {
                        // Elapsed minutes are milliseconds divided by 60000 and rounded to five
                        // places; for example, 90000 ms prints as 1.50000.
                        WriteLineAndLog($"Cycle#: {c}, Line#: {l}, Elapsed Min.:{Math.Round(sw.ElapsedMilliseconds / 1000M / 60M, 5):F5}, Command: {line}");
                        _serialPort.WriteLine(line);
                        Thread.Sleep(lineDelay);
                    }
                    catch (Exception ex)
                    {
                        WriteLineAndLog("Error sending the script commands. Message: " + ex.Message + ".");
                        // A failed line is reported and skipped without the delay; finally still
                        // advances the line number.
                        continue;
                    }
                    finally
                    {
                        l++;
                    }
                }
            }

            WriteLineAndLog("");
            WriteLineAndLog($"Completed running cycle. Number of cycles completed: {c}. Elapsed: {Math.Round(sw.ElapsedMilliseconds / 1000M / 60M, 5)} minutes.");
            _muteResponse = false;
            _isCycling = false;
        }

        /// <summary>
        /// Alternates two commands. Each pass sends onCommand, waits delayBetweenCommands ms, sends
        /// offCommand, then waits sequenceCommands ms.
        /// </summary>
        private static void RunCycle(string onCommand, string offCommand, int delayBetweenCommands, int sequenceCommands, int cycles, bool mute)
        {
            var sw = StartNew();
            var i = 1;
            _isCycling = true;
            _muteResponse = mute;

            // With cycles at 3, passes run for i equal to 1, 2 and 3; with cycles at 0 or below,
            // passes run until Ctrl+Break clears _isCycling.
            while ((cycles <= 0 && _isCycling) || (i <= cycles && _isCycling))
            {
                try
                {
                    WriteLineAndLog($"Cycle#: {i}, Elapsed Min.:{Math.Round(sw.ElapsedMilliseconds / 1000M / 60M, 5):F5}, Command: {onCommand}");
                    _serialPort.WriteLine(onCommand);
                    Thread.Sleep(delayBetweenCommands);

                    WriteLineAndLog($"Cycle#: {i}, Elapsed Min.:{Math.Round(sw.ElapsedMilliseconds / 1000M / 60M, 5):F5}, Command: {offCommand}");
                    _serialPort.WriteLine(offCommand);
                    Thread.Sleep(sequenceCommands);
                }
                catch (Exception ex)
                {
                    WriteLineAndLog("Error sending the script commands. Message: " + ex.Message + ".");
                    // continue still passes through finally, so i advances after a failed pass and
                    // the failure counts toward the total.
                    continue;
                }
                finally
                {
                    i++;
                }
            }

            WriteLineAndLog("");
            // i has already been incremented past the last pass, so 3 finished passes leave i at 4
            // and the report prints 3.
            WriteLineAndLog($"Completed running cycle. Number of cycles completed: {i - 1}. Elapsed: {Math.Round(sw.ElapsedMilliseconds / 1000M / 60M, 5)} minutes.");
            _muteResponse = false;
            _isCycling = false;
        }

        /// <summary>
        /// Processes the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        private static void ProcessCommand(string command)
        {
            // A blank line is echoed first, even for input that is then ignored.
            WriteLineAndLog("");
            // Blank input and anything typed during a bootload is neither handled nor sent to the
            // device.
            if (string.IsNullOrWhiteSpace(command) || isBootloading)
                return;

            // Patterns are matched against this lowercase copy; actions that need the original
            // case, such as file paths and cycle commands, match again against command.
            var commandLower = command.ToLower();

            // disconnected/close the com port
            var disconnect = Tuple.Create(Regex.Match(commandLower, "^disconnect"), new Action(() =>
            {
                _serialTransactor?.Port.Close();
                _serialTransactor?.Dispose();
                _serialPort = null;
                WriteLineAndLog("Disconnected/closed COM port.");
                WriteLineAndLog("");
                _reconnect = true;
            }));

            // Every pattern is evaluated before anything runs, and each entry whose match
            // succeeded is invoked in list order.
            var actions = new List<Tuple<Match, Action>>
            {
                // preset dump commands
                Tuple.Create(Regex.Match(commandLower, "^dump all (?<id>[A-Za-z])"), new Action(() => PerformDump(Regex.Match(commandLower, "^dump all (?<id>[A-Za-z])").Groups["id"].Value))),

                // show the help file
                Tuple.Create(Regex.Match(commandLower, "^help"), new Action(() => WriteLineAndLog(Resources.README))),

                // exit the terminal program
                Tuple.Create(Regex.Match(commandLower, "^exit"), new Action(() => Environment.Exit(0))),

                // toggle logging
                Tuple.Create(Regex.Match(commandLower, "^toggle logging"), new Action(() =>
                {
                    // Toggling logging on does not write past console output to the file; only
                    // later writes are logged.
                    _loggingEnabled = !_loggingEnabled;
                    WriteLineAndLog($"Logging enabled: {_loggingEnabled}.");

                    if (_loggingEnabled)
                        WriteLineAndLog("Logging to: " + _logFile);
                })),

                // clear the log
                Tuple.Create(Regex.Match(commandLower, "^clear log"), new Action(() =>
                {
                    ClearLog();
                    WriteLineAndLog("Log cleared @ " + _logFile + ".");
                })),

                // get the timeout
                Tuple.Create(Regex.Match(commandLower, "^get timeout"), new Action(() => { WriteLineAndLog("Timeout: " + _serialTransactor?.Timeout + " milliseconds."); })),

                // set the timeout
                Tuple.Create(Regex.Match(commandLower, "^set timeout (?<timeout>\\d+)"), new Action(() =>
                {
                    // The \d+ group guarantees digits, but a value too large for int makes
                    // int.Parse throw, and the loop below reports the error.
                    if (_serialTransactor != null)
                    {
                        var timeout = int.Parse(Regex.Match(commandLower, "^set timeout (?<timeout>\\d+)").Groups["timeout"].Value);
                        _serialTransactor.Timeout = timeout;
                        WriteLineAndLog("Timeout: " + timeout + " milliseconds.");
                    }
                })),

                // change serial port to other baud rate
                Tuple.Create(Regex.Match(commandLower, "^baud (?<baud>\\d+)"), new Action(() =>
                {
                    // Applies the new rate to the already open port through the transactor,
                    // without reopening it.
                    if (_serialTransactor != null)
                    {
                        var baud = int.Parse(Regex.Match(commandLower, "^baud (?<baud>\\d+)").Groups["baud"].Value);
                        _serialTransactor.BaudRate = baud;
                        WriteLineAndLog("Baud Rate: " + baud);
                    }
                })),

                disconnect,

                // build arrary of comports to search
                Tuple.Create(Regex.Match(commandLower, "find all\\W?(?<extended>e)?"), new Action(() => FindDevices(true, Regex.Match(commandLower, "find all\\W(?<extended>e)?").Groups["extended"].Success))),
                Tuple.Create(Regex.Match(commandLower, "^find\\W?(?<extended>e)?$"), new Action(() => FindDevices(false, Regex.Match(commandLower, "^find\\W(?<extended>e)?$").Groups["extended"].Success))),

                //bootload command
                Tuple.Create(Regex.Match(commandLower, "bootload (?<baud>19200|38400|57600|115200|230400) (?<path>((?:[^\\/]*\\/)*)(.*fwf))"), new Action(() =>
                {
                    // Matched again on the original text so that the path keeps its case; only the
                    // five listed baud rates are accepted, and the path must end in "fwf".
                    var m = Regex.Match(command, "(bootload|BOOTLOAD|Bootload) (?<baud>19200|38400|57600|115200|230400) (?<path>((?:[^\\/]*\\/)*)(.*fwf))");
                    Bootload(null, int.Parse(m.Groups["baud"].Value), m.Groups["path"].Value);

                })),

                // run a cycle command
                Tuple.Create(Regex.Match(commandLower, @"cycle \[(?<on>.*?)\] \[(?<off>.*?)\] (?<commandDelay>\d+) (?<sequenceDelay>\d+)(?<cycles> \d+)?(?<mute> mute)?"), new Action(() =>
                {
                    // The IgnoreCase match on the original text keeps the case of the on and off
                    // commands; when cycles is omitted, 0 is passed, which makes RunCycle run
                    // until stopped.
                    var m = Regex.Match(command, @"cycle \[(?<on>.*?)\] \[(?<off>.*?)\] (?<commandDelay>\d+) (?<sequenceDelay>\d+)(?<cycles> \d+)?(?<mute> mute)?", RegexOptions.IgnoreCase);
                    RunCycle(m.Groups["on"].Value, m.Groups["off"].Value, int.Parse(m.Groups["commandDelay"].Value), int.Parse(m.Groups["sequenceDelay"].Value),
                        m.Groups["cycles"].Success ? int.Parse(m.Groups["cycles"].Value) : 0, m.Groups["mute"].Success);

                })),

                // run a script
                Tuple.Create(Regex.Match(commandLower, @"script (?<path>((?:[^\/]*\/)*)(.*txt)) (?<cycles>\d+)(?<lineDelay> \d+)?"), new Action(() =>
                {
                    // This match adds an optional " mute" group that the lowercase trigger pattern
                    // lacks; the trigger still succeeds because it is not anchored at the end. An
                    // omitted line delay becomes 0.
                    var m = Regex.Match(command, @"script (?<path>((?:[^\/]*\/)*)(.*txt)) (?<cycles>\d+)(?<lineDelay> \d+)?(?<mute> mute)?", RegexOptions.IgnoreCase);
                    RunScript(m.Groups["path"].Value, m.Groups["lineDelay"].Success ? int.Parse(m.Groups["lineDelay"].Value) : 0, int.Parse(m.Groups["cycles"].Value), m.Groups["mute"].Success);
                })),
            };

            // determine if client wants to do something outside basic commands
            var executeAction = actions.Any(x => x.Item1.Success);

            // execute the commands that this program implements
            foreach (var a in actions)
            {
                // Each action is isolated; an exception is reported with the matched text, and the
                // remaining actions still run.
                try
                {
                    if (a.Item1.Success)
                        a.Item2.Invoke();
                }
                catch (Exception ex)
                {
                    WriteLineAndLog("There was an error performing the action attributed with the " + a.Item1.Value + " command. Message: " + ex.Message);
                }
            }

            // Only lines that match no local command are sent to the device, with the port's "\r"
            // line ending appended.
            if (!executeAction)
            {
                try
                {
                    _serialPort.WriteLine(command);
                }
                catch (InvalidOperationException)
                {
                    WriteLineAndLog("Unable to send command. The COM port has been disconnected/removed. Re-initializing... ");
                    disconnect.Item2.Invoke();
                }
                catch (Exception ex)
                {
                    WriteLineAndLog("There was an error attempting to write to the serial port. Message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread, not the console thread. ReadExisting drains
        /// whatever is buffered even when muted, and each "\r" is turned into a console newline.
        /// </summary>
        private static void OnSerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var response = ((SerialPort) sender).ReadExisting();

            if (!_muteResponse)
                WriteAndLog(response.Replace("\r", Environment.NewLine));
        }
    }
}
