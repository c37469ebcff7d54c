/*
 * Tests the terminal's longer jobs: searching ports for units, dumping registers and tables,
 * loading firmware, repeating command pairs and running script files. Each test types one command
 * and waits for that job's closing line, often with a limit longer than the default 30 s, then
 * checks the text captured up to that line. Several tests then send AON to show that the terminal
 * is back on COM7 at 19200. The bootload test also reads the units' own output through UntilDevice
 * to see what the unit ended up holding.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CyvoLor.Tests
{
    public class DeviceJobTests
    {
        [Fact]
        public void FindReportsTheUnitOnTheOpenPortAtItsBaudRate()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("find");
            // Until returns everything printed since the previous match, so search holds the whole
            // report of the run.
            var search = terminal.Until("Done searching for devices...", 60);
            // Exactly one report, although the search goes through ports and rates until it
            // finishes.
            Assert.Single(Regex.Matches(search, "Found device"));
            Assert.Contains("Found device with unit id A @ baud 19200 on COM7.", search);
            terminal.Send("AON");
            terminal.Until("A OK ON");
        }

        [Fact]
        public void FindAllReportsTheUnitsOnEveryPortAndReturnsToTheTerminalsOwn()
        {
            using var terminal = new Terminal();
            terminal.Device("COM7", "A", 19200);
            terminal.Device("COM8", "B", 38400);
            // list the stand-ins' ports only: the machine's own serial ports stay closed
            terminal.Start("unshare", "-m", "sh", "-c", "mount -t tmpfs none /sys/class/tty && exec \"$@\"", "sh");
            terminal.Connect();
            terminal.Send("find all");
            var search = terminal.Until("Done searching for devices...", 90);
            // Two units on two ports at two rates, each reported once: A on COM7 at 19200 and B on
            // COM8 at 38400.
            Assert.Equal(2, Regex.Matches(search, "Found device").Count);
            Assert.Contains("Found device with unit id A @ baud 19200 on COM7.", search);
            Assert.Contains("Found device with unit id B @ baud 38400 on COM8.", search);
            // The search left COM8 at 38400 for last, yet AON still reaches A, so the terminal
            // went back to COM7 at 19200.
            terminal.Send("AON");
            terminal.Until("A OK ON");
        }

        [Fact]
        public void DumpShowsTheRegistersUntilTheyRepeatThenEachTable()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("dump all a");
            // Splits the captured text into lines and drops the blank ones, so only the register
            // lines, the table lines and the closing line remain.
            var lines = terminal.Until("Dump complete.", 60).Split('\n').Where(x => x.Trim() != "").ToList();
            // the stand-in's registers past R12 read 0: the 25th 0 in a row, R37, ends the catch
            Assert.Equal(Enumerable.Range(5, 33).Select(x => "R" + x), lines.TakeWhile(x => x.StartsWith("R")).Select(x => x.Split('=')[0]));
            // Every line after the register block must match this list exactly and in this order,
            // ending with the closing line.
            Assert.Equal(new[]
            {
                "??M*", "M0=IDLE", "M1=RUN", "M2=STOP", "??G*", "G0=10", "G1=20", "??D*", "D0=5", "D1=15",
                "FPV", "FPV0=1.25", "FPV1=2.50", "FPC", "FPC0=12", "FPC1=24", "Dump complete."
            }, lines.SkipWhile(x => x.StartsWith("R")));
        }

        [Fact]
        public void BootloadLoadsTheFirmwareAndChecksTheVersionTheUnitReports()
        {
            using var terminal = Terminal.Connected();
            // The first file has three non-blank lines and one blank line; the second has one
            // line. The names carry 1v2.3, the version the unit was started with.
            File.WriteAllLines(Path.Combine(terminal.Folder, "fw_1v2.3.fwf"), new[] { ":1000000001", "", ":1000100002", ":00000001FF" });
            File.WriteAllLines(Path.Combine(terminal.Folder, "fw_1v3.0.fwf"), new[] { ":00000001FF" });

            // a missing file: the error, and the unit is left in its boot loader at 115200
            terminal.Send($"bootload 115200 {terminal.Folder}/gone_1v2.3.fwf");
            terminal.Until("There was an error performing the action attributed with the bootload", 60);
            terminal.Until("Could not find file");

            // the terminal is back at its own rate; this load resets the unit, which does not report 1v3.0
            terminal.Send($"bootload 115200 {terminal.Folder}/fw_1v3.0.fwf");
            // The second load starts at 19200, the terminal's own rate, although the previous load
            // failed after the unit went to 115200.
            terminal.Until("Starting with serial port at a baud rate of: 19200.");
            // The unit reports 1v2.3, not the 1v3.0 in the file name, so the version check fails.
            terminal.Until("There was an error loading the firmware on the device. Unable to verify", 60);
            // The unit holds the single line of fw_1v3.0.fwf.
            terminal.UntilDevice("holding 1 firmware lines");

            terminal.Send($"bootload 115200 {terminal.Folder}/fw_1v2.3.fwf");
            // Progress must reach 100% before the success line appears.
            terminal.Until("Progress: 100%...\n", 60);
            terminal.Until("The firmware successfully loaded onto the device. Device version #: A VERSION 1v2.3", 60);
            // 3 of the file's 4 lines: the blank line is not counted as held.
            terminal.UntilDevice("holding 3 firmware lines");
        }

        [Fact]
        public void CycleSendsBothCommandsUntilItsCountOrCtrlBreak()
        {
            // a background job's children inherit SIGINT and SIGQUIT ignored
            using var terminal = Terminal.Connected("env", "--default-signal=INT,QUIT");
            // The trailing 2 is the number of cycles, as the closing line's count of 2 shows; each
            // cycle sends AON and AOFF.
            terminal.Send("cycle [AON] [AOFF] 200 200 2");
            var shown = terminal.Until("Completed running cycle. Number of cycles completed: 2.");
            // Two cycles give two AON echoes, two ON replies and two OFF replies.
            Assert.Equal(2, Regex.Matches(shown, "Command: AON\n").Count);
            Assert.Equal(2, Regex.Matches(shown, "A OK ON\n").Count);
            Assert.Equal(2, Regex.Matches(shown, "A OK OFF\n").Count);

            // With mute, the cycles still run but no reply is printed.
            terminal.Send("cycle [AON] [AOFF] 200 200 2 mute");
            Assert.DoesNotContain("A OK", terminal.Until("Completed running cycle. Number of cycles completed: 2."));

            // No count is given, so this run goes on until a signal stops it.
            terminal.Send("cycle [AON] [AOFF] 100 100");
            terminal.Until("Cycle#: 3,");
            // INT arrives at about cycle 3 and the run still reaches cycle 8, so INT does not end
            // it. QUIT does.
            terminal.Signal("INT");
            terminal.Until("Cycle#: 8,");
            terminal.Signal("QUIT");
            terminal.Until("Completed running cycle. Number of cycles completed: ");
        }

        [Fact]
        public void ScriptSendsEachLineInEachCycle()
        {
            using var terminal = Terminal.Connected();
            // Two commands, one per line, which the script sends in each cycle.
            File.WriteAllLines(Path.Combine(terminal.Folder, "Script.txt"), new[] { "AON", "AOFF" });
            // 2 is the cycle count, as the closing line shows.
            terminal.Send($"script {terminal.Folder}/Script.txt 2 200");
            var shown = terminal.Until("Completed running cycle. Number of cycles completed: 2.");
            Assert.Equal(2, Regex.Matches(shown, "A OK ON\n").Count);
            Assert.Equal(2, Regex.Matches(shown, "A OK OFF\n").Count);

            // A missing file is reported by path, and the test goes on with the same terminal.
            terminal.Send($"script {terminal.Folder}/none.txt 1 50");
            terminal.Until("Unable to find file at location: ");
            // Without the last number the script still runs one cycle.
            terminal.Send($"script {terminal.Folder}/Script.txt 1");
            terminal.Until("Completed running cycle. Number of cycles completed: 1.");
            // The AOFF reply is awaited after the closing line, so here it can be printed after
            // that line.
            terminal.Until("A OK OFF\n");
        }
    }
}
