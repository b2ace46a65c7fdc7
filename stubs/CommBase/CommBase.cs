// Stand-in for the JH.CommBase serial-port library, which no registry serves: only the members
// that src/BreakGen.cs uses, handing the real work to System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;
using System.Threading;

namespace JH.CommBase
{
    public class CommPortException : Exception
    {
        public CommPortException(Exception e) : base(e.Message, e) { }
    }

    public abstract class CommBase
    {
        public enum PortStatus { unavailable, avail }
        public enum Handshake { none }

        public class CommBaseSettings
        {
            public string port;
            public int baudRate;

            public void SetStandard(string port, int baud, Handshake hs)
            {
                this.port = port;
                baudRate = baud;
            }
        }

        private SerialPort m_port = null;

        protected abstract CommBaseSettings CommSettings();

        // Called once for each byte that arrives while the port is open, on the reader thread.
        protected virtual void OnRxChar(byte c) { }

        protected void SendImmediate(byte b)
        {
            m_port.Write(new byte[] { b }, 0, 1);
        }

        protected bool Break
        {
            set { m_port.BreakState = value; }
        }

        // Says whether the port can be opened now; the open port, if any, is left alone.
        public PortStatus IsPortAvailable(string port)
        {
            try
            {
                using (SerialPort p = new SerialPort(port))
                {
                    p.Open();
                }
                return PortStatus.avail;
            }
            catch (Exception)
            {
                return PortStatus.unavailable;
            }
        }

        public bool Open()
        {
            CommBaseSettings s = CommSettings();
            SerialPort p;
            try
            {
                p = new SerialPort(s.port, s.baudRate, Parity.None, 8, StopBits.One);
                p.ReadTimeout = 100;
                p.Open();
            }
            catch (Exception e)
            {
                throw new CommPortException(e);
            }
            m_port = p;
            // Mono's SerialPort raises no DataReceived, so a reader thread polls the port until it
            // is closed.
            Thread reader = new Thread(Receive);
            reader.IsBackground = true;
            reader.Start(p);
            return true;
        }

        private void Receive(object port)
        {
            SerialPort p = (SerialPort)port;
            while (p.IsOpen)
            {
                try
                {
                    OnRxChar((byte)p.ReadByte());
                }
                catch (TimeoutException) { }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public void Close()
        {
            m_port.Close();
        }
    }
}
