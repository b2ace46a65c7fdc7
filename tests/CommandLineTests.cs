/*
 * Runs the built BreakGen.exe under mono as a child process whose working directory is the line's
 * directory, so the port name COM1 on the command line resolves to the pty file there. Each test
 * captures standard error, where an empty string marks a run that went through. It then checks the
 * bytes that reached the far end and the speed stty reports for the line. One test expects, from a
 * second run that passes neither -port nor -baud, that COM1 and 9600 are used.
 */
using System.Diagnostics;
using Xunit;

// The command line, run as a user runs it: the built BreakGen.exe under Mono, on a stand-in line.
public class CommandLineTests
{
    private static string Run(Line line, string args)
    {
        string exe = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BreakGen.exe");
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            WorkingDirectory = line.Dir
        };
        using (Process p = Process.Start(start))
        {
            // Standard error is read to its end before the wait, so a full pipe cannot leave the
            // child blocked while this side waits for it to exit.
            string errors = p.StandardError.ReadToEnd();
            // A run that takes over thirty seconds fails the test rather than hanging it.
            Assert.True(p.WaitForExit(30000));
            return errors;
        }
    }

    [Fact]
    public void SendsEachTextInOrderAtTheChosenBaud()
    {
        using (Line line = new Line())
        {
            Assert.Equal("", Run(line, "-port COM1 -baud 2400 -text hello -text world"));
            Assert.Equal("helloworld", line.Received(10));
            Assert.Equal("2400", line.Speed());

            // Received(11) returns all bytes read since the line was made, so both runs' text
            // appears in order: "helloworld" then "!".
            Assert.Equal("", Run(line, "-text !"));
            Assert.Equal("helloworld!", line.Received(11));
            Assert.Equal("9600", line.Speed());
        }
    }

    [Fact]
    public void HoldsTheBreakBetweenTheTexts()
    {
        using (Line line = new Line())
        {
            Assert.Equal("", Run(line, "-port COM1 -text a -break 400 -text b"));
            Assert.Equal("ab", line.Received(2));
            // A 400 ms break between 'a' and 'b' must put 320 to 1000 ms between their arrivals at
            // the far end.
            Assert.InRange(line.Gap(0, 1), 320, 1000);
        }
    }

    [Fact]
    public void ReportsWhatStopsARunOnStandardError()
    {
        using (Line line = new Line())
        {
            Assert.StartsWith("You must specify a port name", Run(line, "-port"));
            Assert.StartsWith("You must specify a baud rate", Run(line, "-port COM1 -baud"));
            Assert.StartsWith("\"fast\" is not a valid baud rate.", Run(line, "-port COM1 -baud fast"));
            Assert.StartsWith("Comm port \"COM2\" is not available.", Run(line, "-port COM2"));
            Assert.StartsWith("Unable to connect to port \"COM1\".", Run(line, "-port COM1 -baud 12345"));
            Assert.StartsWith("You must specify a text string", Run(line, "-port COM1 -text"));
            Assert.StartsWith("You must specify the break length", Run(line, "-port COM1 -break"));
            Assert.StartsWith("Invalid break length: \"soon\".", Run(line, "-port COM1 -break soon"));
            // 99999999999 does not fit in an int, and the test expects it to be rejected as a
            // break length before the text is sent.
            Assert.StartsWith("Invalid break length: \"99999999999\".", Run(line, "-port COM1 -break 99999999999 -text x"));
            // Waits up to five seconds and expects no byte at all, since every run above stops
            // before sending anything.
            Assert.Equal("", line.Received(1));
        }
    }
}
