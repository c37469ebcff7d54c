/*
 * End-to-end tests that drive the built terminal through the Terminal helper: each one starts the
 * program as a child process, types lines into its standard input and waits for text in its
 * output. Most tests begin from Terminal.Connected, which starts unit A on COM7 at 19200 baud and
 * answers the port and baud prompts. The first two build that setup step by step so they can check
 * the prompts themselves. Until consumes output up to each match, so the expected strings in each
 * test must follow the order in which the program prints them.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CyvoLor.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void StartListsThePortsAndRejectsWrongComPorts()
        {
            using var terminal = new Terminal();
            terminal.Start();
            terminal.Until("* Serial Terminal V");
            terminal.Until("Available Serial Ports on this System:");
            terminal.Until("COM Port: ");
            terminal.Send("seven");
            // "seven" is not an integer, so the port number fails before any lookup in the port
            // list.
            terminal.Until("Invalid COM port... The COM port must be entered as an integer.");
            terminal.Send("99");
            // 99 parses as an integer but is not a listed port, which gives the second, separate
            // message.
            terminal.Until("Invalid COM port... Entered value of 99 in not in the list of available COM ports.");
        }

        [Fact]
        public void ConnectOpensTheStandInsPortAndRejectsABaudRateThatIsNotAnInteger()
        {
            using var terminal = new Terminal();
            // The unit starts before the terminal so that its COM7 link already exists when the
            // terminal lists the ports.
            terminal.Device("COM7", "A", 19200);
            terminal.Start();
            // Matching "COM7" followed by the line end shows that COM7 appears as its own line in
            // the port list.
            terminal.Until("COM7\n");
            terminal.Until("COM Port: ");
            terminal.Send("7");
            terminal.Until("Baud Rate: ");
            terminal.Send("fast");
            terminal.Until("Baud rate must be an integer.");
            // Connect first waits for "COM Port: " again, so a bad baud rate sends the program
            // back to the port prompt rather than repeating the baud prompt.
            terminal.Connect();
        }

        [Fact]
        public void ATypedCommandReachesTheUnitAndItsReplyIsShown()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("AON");
            terminal.Until("A OK ON");
        }

        [Fact]
        public void HelpPrintsTheHelpTextAndExitEndsTheProgram()
        {
            var resx = XDocument.Load(Path.Combine(Terminal.Root, "src", "CyvoLor", "Properties", "Resources.resx"));
            // Reads the value of the README entry from the resource file, which is the text that
            // help is expected to print.
            var help = resx.Descendants("data").Single(x => (string) x.Attribute("name") == "README").Element("value").Value;
            using var terminal = Terminal.Connected();
            terminal.Send("help");
            // The resource file may hold CRLF line ends, while the helper ends each captured line
            // with '\n', so the expected text is converted first.
            terminal.Until(help.Replace("\r\n", "\n"));
            terminal.Send("exit");
            Assert.Equal(0, terminal.Exit());
        }

        [Fact]
        public void GetTimeoutShowsTheTimeoutThatWasSet()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("set timeout 500");
            terminal.Until("Timeout: 500 milliseconds.");
            terminal.Send("get timeout");
            terminal.Until("Timeout: 500 milliseconds.");
        }

        [Fact]
        public void BaudChangesTheRateThePortTalksAt()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("baud 38400");
            terminal.Until("Baud Rate: 38400");
            terminal.Send("AON");
            // Rest waits one second; with the port at 38400 and the unit still at 19200, no
            // readable reply arrives.
            Assert.DoesNotContain("A OK ON", terminal.Rest(1000));
            terminal.Send("baud 19200");
            terminal.Until("Baud Rate: 19200");
            terminal.Send("AON");
            terminal.Until("A OK ON");
        }

        [Fact]
        public void LoggingWritesRepliesToTheLogAndClearLogEmptiesIt()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("toggle logging");
            terminal.Until("Logging to: ");
            // Until("\n") returns the rest of the "Logging to: " line, which is the log file name
            // relative to the program's working folder.
            var log = Path.Combine(terminal.Folder, terminal.Until("\n").Trim());
            terminal.Send("AON");
            terminal.Until("A OK ON");
            // The log must hold the enable line and the path line, each followed by a bracketed
            // stamp, then any lines, then the reply, which also carries a stamp.
            Assert.Matches(@"\nLogging enabled: True\. \[[^\]]+\]\nLogging to: .* \[[^\]]+\]\n(.*\n)*A OK ON \[", File.ReadAllText(log));
            terminal.Send("clear log");
            terminal.Until("Log cleared @ ");
            Assert.DoesNotContain("A OK ON", File.ReadAllText(log));
        }

        [Fact]
        public void DisconnectClosesThePortAndAsksForOneAgain()
        {
            using var terminal = Terminal.Connected();
            terminal.Send("disconnect");
            terminal.Until("Disconnected/closed COM port.");
            // After a disconnect the program asks for a port again, so Connect answers both
            // prompts as it does at startup.
            terminal.Connect();
            terminal.Send("AON");
            terminal.Until("A OK ON");
        }
    }
}
