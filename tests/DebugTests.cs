using System;
using Janus.Crestron.RentaRa.CDA_Series;
using Xunit;

namespace Janus.Tests
{
    public class DebugConsoleTests : IDisposable
    {
        private readonly DalneLia _driver = new DalneLia();

        public void Dispose()
        {
            // The debug settings outlive the driver (Debug objects made on their own obey them),
            // so every test puts back the defaults.
            _driver.ConsoleCommand("debug print off;debug level 0;debug subsystems *;debug rolling off;debug showsubsystem off");
        }

        private string Run(string command)
        {
            using (var console = new ConsoleCapture())
            {
                _driver.ConsoleCommand(command);
                return console.Text;
            }
        }

        [Fact]
        public void SetsPrintAndLevelAndShowsStatus()
        {
            // A space after ";" is accepted.
            string text = Run("debug print on; debug level 3;debug showsubsystem on;debug status");
            Assert.Contains("C# Software Version: 1.1.1", text);
            Assert.Contains("Debug level: 3", text);
            Assert.Contains("Debug print: on", text);
            Assert.Contains("Show subsystem: on", text);
            Assert.Contains("Rolling log: off", text);
        }

        [Fact]
        public void PrintsOnlyTheWantedSubsystemsAndLevels()
        {
            string text = Run("debug print on;debug level 2;debug subsystems Janus.Wanted,-Janus.Wanted.Quiet;debug status");
            Assert.Contains("Debug subsystem pattern: Janus.Wanted,-Janus.Wanted.Quiet", text);

            text = Run("debug x");
            Assert.Contains("debug status", text); // help

            using (var console = new ConsoleCapture())
            {
                new Janus.Debug.Debug("Janus.Wanted").i("shown info");
                // At level 2 info is printed and debug is not.
                new Janus.Debug.Debug("Janus.Wanted").d("hidden debug");
                // A "-" entry drops a subsystem inside an included one, even for errors.
                new Janus.Debug.Debug("Janus.Wanted.Quiet").e("hidden quiet");
                // A subsystem that matches no pattern is not printed at any level.
                new Janus.Debug.Debug("Janus.Other").e("hidden other");
                Assert.Contains("I shown info", console.Text);
                Assert.DoesNotContain("hidden", console.Text);
            }
        }

        [Fact]
        public void KeepsARollingLogToPrintLater()
        {
            Run("debug rolling on;debug level 4");
            new Janus.Debug.Debug("Janus.Rolling").v("kept for later");
            string text = Run("debug rolling print");
            Assert.Contains("V kept for later", text);

            Run("debug subsystems *,rolling_trace_blocks=2;debug rolling on"); // 2 blocks of 1000 lines
            for (int i = 0; i < 2500; i++)
                new Janus.Debug.Debug("Janus.Rolling").v("line " + i + ".");
            text = Run("debug rolling print");
            Assert.InRange(text.IndexOf("line 1500."), 0, text.IndexOf("line 2400.")); // oldest first
        }

        [Fact]
        public void RefusesBadArguments()
        {
            // Each bad value is refused with its usage line and leaves the setting at its default:
            // level 0, print off.
            string text = Run("debug level 9;debug level x;debug print maybe;debug rolling maybe;debug showsubsystem maybe;debug status");
            Assert.Contains("debug level <0-4>", text);
            Assert.Contains("debug print <on|off>", text);
            Assert.Contains("debug rolling <on|off|print>", text);
            Assert.Contains("debug showsubsystem <on|off>", text);
            Assert.Contains("Debug level: 0", text);
            Assert.Contains("Debug print: off", text);
        }
    }
}
