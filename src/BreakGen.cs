/*
 * Drives a serial port to send text and timed break conditions, either from command-line options
 * or from a Windows Forms window. CommTerm wraps the CommBase serial class: it supplies the port
 * settings, writes strings byte by byte, holds the line in break for a given time and passes each
 * received byte to registered listeners. Main picks the mode: with no arguments it runs
 * BreakGenGUI, otherwise it reads the port and baud, opens the port and then acts on text and
 * break options in the order given. The form keeps one CommTerm for its whole lifetime, rebuilds
 * its settings when a combo selection changes, and opens or closes it from the Connect button.
 */
using System;
using System.Windows.Forms;
using JH.CommBase;

namespace breakGen.NET
{
    //
    // CommTerm - Thin specialization of CommBase which provides a receive event listener and a method to output a string
    //            to the communications port.
    //
    internal class CommTerm : CommBase
    {
        /// <summary>
        /// Callback for one received byte, widened to a char; every registered listener gets each
        /// byte.
        /// </summary>
        public delegate void RxListener(char c);

        /// <summary>
        /// Port and baud settings handed to the base class through CommSettings; after the
        /// parameterless constructor this stays null until Init runs, so Init has to come before
        /// the port is opened.
        /// </summary>
        private Settings m_settings = null;
        /// <summary>
        /// Listeners kept in the order added; the list is only ever appended to, so a listener
        /// added twice is called twice per byte.
        /// </summary>
        private System.Collections.ArrayList m_rxListeners = new System.Collections.ArrayList();

        public CommTerm() { }
        public CommTerm(string port, int baud)
        {
            m_settings = new Settings(port, baud);
        }


        /// <summary>
        /// Replaces the settings with a new object for the given port and baud; the form relies on
        /// this because it builds its CommTerm before any port is known and again whenever a combo
        /// selection changes.
        /// </summary>
        public void Init(string port, int baud)
        {
            m_settings = new Settings(port, baud);
        }

        /// <summary>
        /// Override the base class calls to obtain the port configuration; returns whatever the
        /// constructor or Init last stored.
        /// </summary>
        override protected CommBaseSettings CommSettings()
        {
            return m_settings;
        }


        /// <summary>
        /// Sends the string one character at a time with SendImmediate; an empty string sends
        /// nothing.
        /// </summary>
        public void Write(string s)
        {
            for(int i = 0; i < s.Length; i++)
            {
                // The cast keeps only the low 8 bits of each UTF-16 char; for example 'A' (65)
                // goes out as byte 65.
                SendImmediate((byte)(s[i]));
            }
        }


        public void AddRxListener(RxListener l)
        {
            m_rxListeners.Add(l);
        }

        /// <summary>
        /// Override invoked by the base class for each received byte; hands it as a char to each
        /// listener in turn, so a slow listener delays the ones after it.
        /// </summary>
        override protected void OnRxChar(byte c)
        {
            foreach (RxListener l in m_rxListeners)
            {
                l((char)c);
            }
        }

        /// <summary>
        /// Holds the line in the break state by setting the base Break property, sleeping, then
        /// clearing it; the calling thread is blocked throughout, so Break(500) returns after about
        /// half a second.
        /// </summary>
        public void Break(int ms)
        {
            base.Break = true;
            System.Threading.Thread.Sleep(ms);
            base.Break = false;
        }

        /// <summary>
        /// Settings subclass that fills in the standard serial configuration for a port and baud,
        /// with no handshaking.
        /// </summary>
        public class Settings : CommBase.CommBaseSettings
        {
            public Settings(string port, int baud)
            {
                SetStandard(port, baud, Handshake.none);
            }
        }
    }  // CommTerm


    //
    // BreakGenCLI - Command-line interface for BreakGen.  Allows you to call it with options to
    //               send a break plus text.
    //
    // Options: 
    //    -port <COM?>           communications port used to send text and generate break (default: COM1)
    //    -baud <#>              communications port baud rate (default: 9600)
    //    -text <STRING>         send text 
    //    -break <ms>            generate break with specified duration, in milliseconds
    //
    internal class BreakGenCLI
    {
        /// <summary>
        /// Windows Forms needs the main thread to be a single-threaded apartment for the GUI path.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // If no args, run the GUI version, otherwise use the command-line interface.
            if (args.Length == 0)
            {
                Application.Run(new BreakGenGUI());
            }
            else
            {
                // Defaults used when -port or -baud is left out.
                string port = "COM1";
                int baud = 9600;
                int i = 0;

                // Get port
                if (args[i].ToLower() == "-port")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.Error.WriteLine("You must specify a port name (COM1, COM2, etc.).");
                        Application.Exit();
                        return;
                    }
                    // Takes the value and moves i past it, so i now points at the next option.
                    port = args[i++];
                }

                // Get baud
                if (i < args.Length && args[i].ToLower() == "-baud")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.Error.WriteLine("You must specify a baud rate (2400, 4800, 9600, etc.).");
                        Application.Exit();
                        return;
                    }
                    try
                    {
                        // int.Parse rejects non-numeric text and values outside the int range,
                        // both caught below; any other number is passed on to the port settings as
                        // is.
                        baud = int.Parse(args[i]);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException)
                    {
                        Console.Error.WriteLine("\"{0}\" is not a valid baud rate.", args[i]);
                        Application.Exit();
                        return;
                    }
                    i++;
                }

                // Port and baud are fixed from here on; every later option shares this one open
                // port.
                CommTerm commTerm = new CommTerm(port, baud);

                // See if the requested port is available
                if (commTerm.IsPortAvailable(port) != CommBase.PortStatus.avail)
                {
                    Console.Error.WriteLine("Comm port \"{0}\" is not available.", port);
                    Application.Exit();
                    return;
                }

                // Use the requested port
                bool isOpen = false;
                // Opening can fail in two ways, by throwing CommPortException or by returning
                // false; both give the same message and end the program.
                try
                {
                    isOpen = commTerm.Open();
                }
                catch (CommPortException)
                {
                    Console.Error.WriteLine("Unable to connect to port \"{0}\".", port);
                    Application.Exit();
                    return;
                }
                if (!isOpen)
                {
                    Console.Error.WriteLine("Unable to connect to port \"{0}\".", port);
                    Application.Exit();
                    return;
                }

                // Parse any remaining options
                while (i < args.Length)
                {
                    // The remaining arguments are read as option/value pairs. With "-port COM3
                    // -text hi -break 250", port handling leaves i at 2, -text sends "hi" and i
                    // becomes 4, then -break holds 250 ms and i becomes 6, ending the loop.
                    // Options run in order and may repeat.
                    switch (args[i].ToLower())
                    {
                        // Send text
                        case "-text":
                            // The value must exist at i + 1; a trailing option with no value
                            // closes the port before exiting.
                            if (i + 1 == args.Length)
                            {
                                Console.Error.WriteLine("You must specify a text string following the \"-text\" option.");
                                commTerm.Close();
                                Application.Exit();
                                return;
                            }
                            commTerm.Write(args[i + 1]);
                            break;

                        // Send break
                        case "-break":
                            if (i + 1 == args.Length)
                            {
                                Console.Error.WriteLine("You must specify the break length (in milliseconds) after the \"-break\" option.");
                                commTerm.Close();
                                Application.Exit();
                                return;
                            }
                            int breakLen = 0;
                            try
                            {
                                // Each -break parses its own length, so one run can send several
                                // breaks of different lengths.
                                breakLen = int.Parse(args[i+1]);
                            }
                            catch (Exception e) when (e is FormatException || e is OverflowException)
                            {
                                Console.Error.WriteLine("Invalid break length: \"{0}\".", args[i+1]);
                                commTerm.Close();
                                Application.Exit();
                                return;
                            }
                            commTerm.Break(breakLen);
                            break;

                        // An unrecognised option is ignored, and because i still advances by 2,
                        // the token after it is skipped too.
                        default:
                            break;
                    }

                    // Each pass consumes one option and its value.
                    i += 2;
                }

                // Done
                commTerm.Close();            
            }
        }  // Main()
    }  // BreakGenCLI


    /// <summary>
    /// Window for choosing a port and baud, connecting, sending typed text, showing received
    /// characters and generating breaks; the send and break controls are enabled only while
    /// connected.
    /// </summary>
    public class BreakGenGUI : System.Windows.Forms.Form
    {
        // Form widgets
        private System.Windows.Forms.TextBox BreakLengthText;
        private System.Windows.Forms.Button GenerateBreakButton;
        private System.Windows.Forms.Button SendButton;
        private System.Windows.Forms.ComboBox PortCombo;
        private System.Windows.Forms.ComboBox BaudRateCombo;
        private System.Windows.Forms.Button ConnectButton;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.Label PortLabel;
        private System.Windows.Forms.Label BaudLabel;
        private System.Windows.Forms.Label BreakLengthLabel;
        private System.Windows.Forms.Label TxLabel;
        private System.Windows.Forms.Label RxLabel;
        private System.Windows.Forms.TextBox TxText;
        private System.Windows.Forms.TextBox RxText;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;


        // CommTerm object
        private CommTerm m_commTerm = null;
        /// <summary>
        /// True only between a successful Open and the next disconnect; decides what the Connect
        /// button does and whether closing the form closes the port.
        /// </summary>
        private bool m_connected = false;
        /// <summary>
        /// Break duration in milliseconds used by Generate Break; only a valid entry in the break
        /// length box changes it, and 500 matches that box's designer text.
        /// </summary>
        private int m_breakLength = 500;


        // Constructor
        //
        public BreakGenGUI()
        {
            InitializeComponent();
            // Created without settings; Init below or a later combo change supplies them before
            // Connect can open the port.
            m_commTerm = new CommTerm();
            m_commTerm.AddRxListener(new CommTerm.RxListener(RxHandler));

            // Add available comm ports to combo list, select the first available port, and
            // initialize the CommTerm object accordingly.
            string port;
            // Probes COM0 through COM98 and lists each port the library reports as available, in
            // ascending order.
            for (int i = 0; i < 99; i++)
            {
                port = "COM" + i;
                if (m_commTerm.IsPortAvailable(port) == CommBase.PortStatus.avail)
                {
                    PortCombo.Items.Add(port);
                }
            }
            // Starts on the first port found, at 9600 baud, to match the baud combo's default. With
            // no port found there is nothing to connect to, so Connect and the baud combo are disabled.
            if (PortCombo.Items.Count > 0)
            {
                PortCombo.SelectedIndex = 0;
                m_commTerm.Init(PortCombo.SelectedItem.ToString(), 9600);
            }
            else
            {
                ConnectButton.Enabled = false;
                BaudRateCombo.Enabled = false;
            }


            // Add baud rates to the baud combo list, then select the default "9600"
            BaudRateCombo.Items.AddRange(new object[]{ "1200", "2400", "4800", "9600" });
            // Index 3 is "9600", the same rate passed to Init above.
            BaudRateCombo.SelectedIndex = 3;



            // Initialize the break lenth field with the default
            BreakLengthText.Text = m_breakLength.ToString();
        }


        // Dispose(bool)
        //    Clean up any resources being used.
        //
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        //
        // InitializeComponent()
        //    Required method for Designer support - do not modify 
        //    the contents of this method with the code editor.
        //
        private void InitializeComponent()
        {
            this.BreakLengthText = new System.Windows.Forms.TextBox();
            this.GenerateBreakButton = new System.Windows.Forms.Button();
            this.TxText = new System.Windows.Forms.TextBox();
            this.SendButton = new System.Windows.Forms.Button();
            this.PortCombo = new System.Windows.Forms.ComboBox();
            this.BaudRateCombo = new System.Windows.Forms.ComboBox();
            this.ConnectButton = new System.Windows.Forms.Button();
            this.ExitButton = new System.Windows.Forms.Button();
            this.PortLabel = new System.Windows.Forms.Label();
            this.BaudLabel = new System.Windows.Forms.Label();
            this.TxLabel = new System.Windows.Forms.Label();
            this.BreakLengthLabel = new System.Windows.Forms.Label();
            this.RxText = new System.Windows.Forms.TextBox();
            this.RxLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // BreakLengthText
            // 
            this.BreakLengthText.Enabled = false;
            this.BreakLengthText.Location = new System.Drawing.Point(280, 168);
            this.BreakLengthText.Name = "BreakLengthText";
            this.BreakLengthText.Size = new System.Drawing.Size(40, 20);
            this.BreakLengthText.TabIndex = 5;
            this.BreakLengthText.Text = "500";
            this.BreakLengthText.Leave += new System.EventHandler(this.BreakLengthText_Leave);
            // 
            // GenerateBreakButton
            // 
            this.GenerateBreakButton.Enabled = false;
            this.GenerateBreakButton.Location = new System.Drawing.Point(344, 168);
            this.GenerateBreakButton.Name = "GenerateBreakButton";
            this.GenerateBreakButton.Size = new System.Drawing.Size(112, 23);
            this.GenerateBreakButton.TabIndex = 6;
            this.GenerateBreakButton.Text = "Generate Break";
            this.GenerateBreakButton.Click += new System.EventHandler(this.GenerateBreakButton_Click);
            // 
            // TxText
            // 
            this.TxText.AcceptsReturn = true;
            this.TxText.Enabled = false;
            this.TxText.Location = new System.Drawing.Point(240, 16);
            this.TxText.Multiline = true;
            this.TxText.Name = "TxText";
            this.TxText.Size = new System.Drawing.Size(280, 64);
            this.TxText.TabIndex = 3;
            this.TxText.Text = "";
            // 
            // SendButton
            // 
            this.SendButton.Enabled = false;
            this.SendButton.Location = new System.Drawing.Point(528, 16);
            this.SendButton.Name = "SendButton";
            this.SendButton.Size = new System.Drawing.Size(64, 23);
            this.SendButton.TabIndex = 4;
            this.SendButton.Text = "Send";
            this.SendButton.Click += new System.EventHandler(this.SendButton_Click);
            // 
            // PortCombo
            // 
            this.PortCombo.Location = new System.Drawing.Point(56, 16);
            this.PortCombo.Name = "PortCombo";
            this.PortCombo.Size = new System.Drawing.Size(96, 21);
            this.PortCombo.TabIndex = 0;
            this.PortCombo.SelectionChangeCommitted += new System.EventHandler(this.PortCombo_SelectionChangeCommitted);
            // 
            // BaudRateCombo
            // 
            this.BaudRateCombo.Location = new System.Drawing.Point(56, 48);
            this.BaudRateCombo.Name = "BaudRateCombo";
            this.BaudRateCombo.Size = new System.Drawing.Size(96, 21);
            this.BaudRateCombo.TabIndex = 1;
            this.BaudRateCombo.SelectionChangeCommitted += new System.EventHandler(this.PortCombo_SelectionChangeCommitted);
            // 
            // ConnectButton
            // 
            this.ConnectButton.Location = new System.Drawing.Point(48, 80);
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(104, 23);
            this.ConnectButton.TabIndex = 2;
            this.ConnectButton.Text = "Connect";
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // ExitButton
            // 
            this.ExitButton.Location = new System.Drawing.Point(528, 168);
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Size = new System.Drawing.Size(64, 23);
            this.ExitButton.TabIndex = 7;
            this.ExitButton.Text = "Exit";
            this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
            // 
            // PortLabel
            // 
            this.PortLabel.Location = new System.Drawing.Point(16, 16);
            this.PortLabel.Name = "PortLabel";
            this.PortLabel.Size = new System.Drawing.Size(32, 16);
            this.PortLabel.TabIndex = 10;
            this.PortLabel.Text = "Port:";
            // 
            // BaudLabel
            // 
            this.BaudLabel.Location = new System.Drawing.Point(16, 48);
            this.BaudLabel.Name = "BaudLabel";
            this.BaudLabel.Size = new System.Drawing.Size(32, 16);
            this.BaudLabel.TabIndex = 11;
            this.BaudLabel.Text = "Baud:";
            // 
            // TxLabel
            // 
            this.TxLabel.Enabled = false;
            this.TxLabel.Location = new System.Drawing.Point(184, 16);
            this.TxLabel.Name = "TxLabel";
            this.TxLabel.Size = new System.Drawing.Size(40, 23);
            this.TxLabel.TabIndex = 12;
            this.TxLabel.Text = "Send:";
            // 
            // BreakLengthLabel
            // 
            this.BreakLengthLabel.Enabled = false;
            this.BreakLengthLabel.Location = new System.Drawing.Point(184, 168);
            this.BreakLengthLabel.Name = "BreakLengthLabel";
            this.BreakLengthLabel.Size = new System.Drawing.Size(96, 23);
            this.BreakLengthLabel.TabIndex = 13;
            this.BreakLengthLabel.Text = "Break length (ms):";
            // 
            // RxText
            // 
            this.RxText.Location = new System.Drawing.Point(240, 88);
            this.RxText.Multiline = true;
            this.RxText.Name = "RxText";
            this.RxText.ReadOnly = true;
            this.RxText.Size = new System.Drawing.Size(280, 64);
            this.RxText.TabIndex = 14;
            this.RxText.Text = "";
            // 
            // RxLabel
            // 
            this.RxLabel.Location = new System.Drawing.Point(184, 88);
            this.RxLabel.Name = "RxLabel";
            this.RxLabel.Size = new System.Drawing.Size(48, 23);
            this.RxLabel.TabIndex = 15;
            this.RxLabel.Text = "Recieve:";
            // 
            // BreakGenGUI
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(600, 198);
            this.Controls.Add(this.RxLabel);
            this.Controls.Add(this.RxText);
            this.Controls.Add(this.BreakLengthLabel);
            this.Controls.Add(this.TxLabel);
            this.Controls.Add(this.BaudLabel);
            this.Controls.Add(this.PortLabel);
            this.Controls.Add(this.ExitButton);
            this.Controls.Add(this.ConnectButton);
            this.Controls.Add(this.BaudRateCombo);
            this.Controls.Add(this.PortCombo);
            this.Controls.Add(this.SendButton);
            this.Controls.Add(this.TxText);
            this.Controls.Add(this.BreakLengthText);
            this.Controls.Add(this.GenerateBreakButton);
            this.Name = "BreakGenGUI";
            this.Text = "BreakGen";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.BreakGenGUI_Closing);
            this.Load += new System.EventHandler(this.BreakGenGUI_Load);
            this.ResumeLayout(false);

        }
        #endregion

        //------------------------------ EVENT HANDLERS FOLLOW ----------------------------------

        // BreakGenGUI_Load(object, EventArgs)
        //
        private void BreakGenGUI_Load(object sender, System.EventArgs e)
        {
        }

        // ExitButton_Click(object, EventArgs)
        //
        private void ExitButton_Click(object sender, System.EventArgs e)
        {
            // Closing the form raises the Closing event, whose handler closes the port if
            // connected.
            Close();
        }

        // ConnectButton_Click(object, EventArgs)
        //
        private void ConnectButton_Click(object sender, System.EventArgs e)
        {
            // If already connected, disconnect and reset the form
            if (m_connected)
            {
                // Disables the send and break controls first, and Refresh repaints them with the
                // "(Disconnecting...)" caption so the new state shows before Close runs.
                m_connected = false;
                TxLabel.Enabled = false;
                TxText.Enabled = false;
                SendButton.Enabled = false;
                BreakLengthLabel.Enabled = false;
                BreakLengthText.Enabled = false;
                GenerateBreakButton.Enabled = false;
                ConnectButton.Text = "(Disconnecting...)";
                ConnectButton.Enabled = false;
                Refresh();
                m_commTerm.Close();
                ConnectButton.Text = "Connect";
                ConnectButton.Enabled = true;
            }
            else
            {
                // Try to connect using the settings specified
                try
                {
                    // m_connected is false on entry to this branch, so it stays false if Open
                    // throws and the form is left as it was.
                    m_connected = m_commTerm.Open();
                }
                catch (CommPortException)
                {
                    // Display error message
                    MessageBox.Show(this, "Unable to connect to comm port " + PortCombo.SelectedItem.ToString() + ".", "Communications Error");
                }

                // If connected, update form
                if (m_connected)
                {
                    m_connected = true;
                    TxLabel.Enabled = true;
                    TxText.Enabled = true;
                    // Clears both text boxes so each connection starts with empty send and receive
                    // panes.
                    TxText.Text = "";
                    RxText.Text = "";
                    SendButton.Enabled = true;
                    BreakLengthLabel.Enabled = true;
                    BreakLengthText.Enabled = true;
                    GenerateBreakButton.Enabled = true;
                    ConnectButton.Text = "Disconnect";
                }
            }
        }

        // PortCombo_SelectionChangeCommitted(object, EventArgs)
        //
        private void PortCombo_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            // Rebuilds the settings from the port and the baud currently selected. A change in
            // either the port combo or the baud combo triggers this.
            m_commTerm.Init(PortCombo.SelectedItem.ToString(), int.Parse(BaudRateCombo.SelectedItem.ToString()));
        }

        // RxHandler(char)
        //
        public void RxHandler(char c)
        {
            // Called through CommTerm for each received byte; appends it to the receive box, which
            // grows by one character per byte.
            RxText.Text += c;  
        }

        // BreakGenGUI_Closing(object, CancelEventArgs)
        //
        private void BreakGenGUI_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only an open connection is closed; if the form never connected there is nothing to
            // release.
            if (m_connected)
            {
                m_commTerm.Close();
            }
        }

        // SendButton_Click(object, EventArgs)
        //
        private void SendButton_Click(object sender, System.EventArgs e)
        {
            // Empty text sends nothing; otherwise the whole box goes out, including any line
            // breaks typed while AcceptsReturn is on.
            if (TxText.Text.Length > 0)
            {
                m_commTerm.Write(TxText.Text);
            }
        }

        // GenerateBreakButton_Click(object, EventArgs)
        //
        private void GenerateBreakButton_Click(object sender, System.EventArgs e)
        {
            // The buttons are disabled around Break, which blocks this UI thread for m_breakLength
            // milliseconds, and re-enabled once it returns.
            SendButton.Enabled = false;
            GenerateBreakButton.Enabled = false;
            m_commTerm.Break(m_breakLength);
            SendButton.Enabled = true;
            GenerateBreakButton.Enabled = true;
        }

        // BreakLengthText_Leave(object, EventArgs)
        //
        private void BreakLengthText_Leave(object sender, System.EventArgs e)
        {
            // -1 marks an unparsable entry, so the single check below handles both bad text and
            // values under 1.
            int newVal = -1;
            try
            {
                newVal = int.Parse(BreakLengthText.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // newVal already -1
            }
            // For example "0", "-5" or "abc" shows the error and puts back the previous length,
            // while "250" becomes the length used by the next break.
            if (newVal < 1)
            {
                MessageBox.Show(this, "Break length must be numeric and greater than 0.", "Settings Error");
                BreakLengthText.Text = m_breakLength.ToString();  // revert
            }
            else
            {
                m_breakLength = newVal;
            }
        }
    }
}
