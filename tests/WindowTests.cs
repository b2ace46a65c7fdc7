/*
 * Drives the real BreakGenGUI in this process. Each window starts in the line's directory, which
 * decides the ports it finds. After every action the tests call Application.DoEvents, so the
 * form's handlers run before the next check. Controls are looked up by name among the form's
 * direct children. A message box is closed by a WinForms timer that ticks inside the box's own
 * message loop, which lets the test read its caption. Checks on the port use the far end of the
 * Line and /proc for this process.
 */
using System;
using System.IO;
using System.Windows.Forms;
using breakGen.NET;
using Xunit;

// The window, the real BreakGenGUI under Xvfb, driven through its controls by name, on stand-in
// lines in the working directory.
public class WindowTests
{
    private static BreakGenGUI Start(Line line)
    {
        // Set before the form is built, since the form lists ports while it is constructed; the
        // test that builds a second form without Show relies on this.
        Environment.CurrentDirectory = line.Dir;
        BreakGenGUI form = new BreakGenGUI();
        form.Show();
        // Lets the events queued by Show run, so the form is fully shown before the test touches
        // it.
        Application.DoEvents();
        return form;
    }

    private static T Get<T>(Form form, string name) where T : Control
    {
        // Controls[name] returns null for a name that is not a direct child, and the test then
        // fails at its first use.
        return (T)form.Controls[name];
    }

    private static void Click(Form form, string name)
    {
        Get<Button>(form, name).PerformClick();
        Application.DoEvents();
    }

    // Leaves the Break length box for the Send box, as a user's tab or click does.
    private static void SetBreakLength(Form form, string text)
    {
        // Setting Text alone fires no focus events; moving focus in and then out runs whatever
        // Leave or validation handling the box has.
        Get<TextBox>(form, "BreakLengthText").Focus();
        Get<TextBox>(form, "BreakLengthText").Text = text;
        Get<TextBox>(form, "TxText").Focus();
        Application.DoEvents();
    }

    // Runs act, closes the message box that it shows and returns the box's caption.
    private static string CaptionOfMessage(Action act)
    {
        string caption = null;
        using (Timer timer = new Timer())
        {
            // The timer starts before act because act blocks inside the modal box until it closes.
            // Ticks arrive on this thread from the box's loop. Any open form that is not a
            // BreakGenGUI is taken to be the box; if none appears, the caption stays null.
            timer.Interval = 200;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (!(f is BreakGenGUI))
                    {
                        // Stopped before the close, so a later tick cannot close some other form.
                        timer.Stop();
                        caption = f.Text;
                        f.Close();
                        return;
                    }
                }
            };
            timer.Start();
            act();
        }
        return caption;
    }

    private static void Send(Form form, string text)
    {
        Get<TextBox>(form, "TxText").Text = text;
        Click(form, "SendButton");
    }

    [Fact]
    public void StartsWithTheAvailablePortsAndTheDefaults()
    {
        using (Line com3 = new Line("COM3"))
        using (Line com5 = new Line("COM5", com3.Dir))
        {
            // COM4 is a plain file and cannot be opened as a port, so the list skips it: only COM3
            // and COM5 remain, and COM3, the first, is selected.
            File.WriteAllText(Path.Combine(com3.Dir, "COM4"), "not a port");
            using (BreakGenGUI form = Start(com3))
            {
                ComboBox ports = Get<ComboBox>(form, "PortCombo");
                ComboBox bauds = Get<ComboBox>(form, "BaudRateCombo");
                Assert.Equal(new object[] { "COM3", "COM5" }, System.Linq.Enumerable.Cast<object>(ports.Items));
                Assert.Equal("COM3", ports.SelectedItem);
                Assert.Equal(new object[] { "1200", "2400", "4800", "9600" }, System.Linq.Enumerable.Cast<object>(bauds.Items));
                Assert.Equal("9600", bauds.SelectedItem);
                Assert.Equal("500", Get<TextBox>(form, "BreakLengthText").Text);
            }

            // With no port at all the window still starts, with nothing to connect to.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(com3.Dir, "none")).FullName;
            // The form is never shown; the checks only need what the constructor set up.
            using (BreakGenGUI form = new BreakGenGUI())
            {
                Assert.Empty(Get<ComboBox>(form, "PortCombo").Items);
                Assert.False(Get<Button>(form, "ConnectButton").Enabled);
                Assert.False(Get<ComboBox>(form, "BaudRateCombo").Enabled);
            }
        }
    }

    [Fact]
    public void ConnectsAtTheChosenBaudAndDisconnects()
    {
        using (Line line = new Line())
        using (BreakGenGUI form = Start(line))
        {
            ComboBox bauds = Get<ComboBox>(form, "BaudRateCombo");
            bauds.SelectedItem = "2400";
            // Setting SelectedItem from code does not raise SelectionChangeCommitted, so the
            // protected raiser is invoked by reflection to run what a user's pick would run.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(bauds, new object[] { EventArgs.Empty });
            Click(form, "ConnectButton");
            Assert.Equal("2400", line.Speed());
            // Works only because the form runs in this process, whose open files IsOpenHere reads
            // from /proc.
            Assert.True(line.IsOpenHere());
            Assert.Equal("Disconnect", Get<Button>(form, "ConnectButton").Text);
            foreach (string name in new string[] { "SendButton", "TxText", "BreakLengthText", "GenerateBreakButton" })
            {
                Assert.True(Get<Control>(form, name).Enabled, name);
            }

            Click(form, "ConnectButton");
            Assert.False(line.IsOpenHere());
            Assert.Equal("Connect", Get<Button>(form, "ConnectButton").Text);
            Assert.False(Get<Button>(form, "SendButton").Enabled);
        }
    }

    [Fact]
    public void SendsTheSendBox()
    {
        using (Line line = new Line())
        using (BreakGenGUI form = Start(line))
        {
            Click(form, "ConnectButton");
            Send(form, "hi there");
            Assert.Equal("hi there", line.Received(8));
        }
    }

    [Fact]
    public void AppendsEachReceivedCharacter()
    {
        using (Line line = new Line())
        using (BreakGenGUI form = Start(line))
        {
            Click(form, "ConnectButton");
            // Two writes give the reader two separate arrivals. The loop waits up to five seconds,
            // pumping messages between sleeps so updates posted to the window's thread run.
            line.Write("ab");
            line.Write("c");
            TextBox rx = Get<TextBox>(form, "RxText");
            for (int i = 0; i < 50 && rx.Text != "abc"; i++)
            {
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
            }
            Assert.Equal("abc", rx.Text);
        }
    }

    [Fact]
    public void GeneratesABreakOfTheSetLength()
    {
        using (Line line = new Line())
        using (BreakGenGUI form = Start(line))
        {
            Click(form, "ConnectButton");
            SetBreakLength(form, "250");
            Send(form, "a");
            Click(form, "GenerateBreakButton");
            Send(form, "b");
            Assert.Equal("ab", line.Received(2));
            // A 250 ms break must put 200 to 450 ms between the arrivals of 'a' and 'b'.
            Assert.InRange(line.Gap(0, 1), 200, 450);
        }
    }

    [Fact]
    public void ExitClosesThePort()
    {
        using (Line line = new Line())
        using (BreakGenGUI form = Start(line))
        {
            Click(form, "ConnectButton");
            Assert.True(line.IsOpenHere());
            Click(form, "ExitButton");
            Assert.False(line.IsOpenHere());
            Assert.True(form.IsDisposed);
        }
    }

    [Fact]
    public void ReportsABadBreakLengthAndAPortThatCantBeOpened()
    {
        // Not in a using block, because the test disposes the line midway to make the port
        // disappear.
        Line line = new Line();
        using (BreakGenGUI form = Start(line))
        {
            Click(form, "ConnectButton");
            // Both zero and a value that overflows an int must raise "Settings Error" and put the
            // box back to 500.
            foreach (string bad in new string[] { "0", "99999999999" })
            {
                Assert.Equal("Settings Error", CaptionOfMessage(delegate { SetBreakLength(form, bad); }));
                Assert.Equal("500", Get<TextBox>(form, "BreakLengthText").Text);
            }

            // Disconnects first, so the next click is a fresh connect to a port that no longer
            // exists.
            Click(form, "ConnectButton");
            line.Dispose();
            Assert.Equal("Communications Error", CaptionOfMessage(delegate { Click(form, "ConnectButton"); }));
            Assert.Equal("Connect", Get<Button>(form, "ConnectButton").Text);
        }
    }
}
