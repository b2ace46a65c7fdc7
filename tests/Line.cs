using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

// A stand-in serial line for the tests: a socat pty pair whose program end is the file Name in Dir
// and whose far end, Name.peer, is read here on a thread of its own, each byte with its arrival time.
internal sealed class Line : IDisposable
{
    public readonly string Dir;
    public readonly string Path;
    private readonly bool m_ownsDir;
    private readonly Process m_socat;
    private readonly FileStream m_peer;
    private readonly StringBuilder m_received = new StringBuilder();
    private readonly System.Collections.Generic.List<long> m_arrivals = new System.Collections.Generic.List<long>();
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    public Line(string name = "COM1", string dir = null)
    {
        m_ownsDir = dir == null;
        Dir = dir ?? Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;
        Path = System.IO.Path.Combine(Dir, name);
        m_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Path + " pty,raw,echo=0,link=" + Path + ".peer") { UseShellExecute = false });
        for (int i = 0; i < 100 && !(File.Exists(Path) && File.Exists(Path + ".peer")); i++)
        {
            Thread.Sleep(50);
        }
        m_peer = new FileStream(Path + ".peer", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        new Thread(Read) { IsBackground = true }.Start();
    }

    private void Read()
    {
        try
        {
            for (int b; (b = m_peer.ReadByte()) >= 0; )
            {
                lock (m_received)
                {
                    m_received.Append((char)b);
                    m_arrivals.Add(s_clock.ElapsedMilliseconds);
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    // What the far end has read once count bytes are in, or after five seconds.
    public string Received(int count)
    {
        for (int i = 0; i < 100 && m_received.Length < count; i++)
        {
            Thread.Sleep(50);
        }
        Thread.Sleep(100);
        lock (m_received)
        {
            return m_received.ToString();
        }
    }

    // Milliseconds between the arrival of byte i and byte j at the far end.
    public long Gap(int i, int j)
    {
        lock (m_received)
        {
            return m_arrivals[j] - m_arrivals[i];
        }
    }

    public void Write(string s)
    {
        using (FileStream f = new FileStream(Path + ".peer", FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            f.Write(bytes, 0, bytes.Length);
        }
    }

    // The speed that the line was last set to, read with stty on the program end.
    public string Speed()
    {
        return Sh("stty -F " + Path + " speed").Trim();
    }

    // Whether this process holds the program end open.
    public bool IsOpenHere()
    {
        string device = Sh("readlink -f " + Path).Trim();
        return Array.IndexOf(Sh("readlink /proc/" + Process.GetCurrentProcess().Id + "/fd/*").Split('\n'), device) >= 0;
    }

    public static string Sh(string command)
    {
        using (Process p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    public void Dispose()
    {
        Sh("kill " + m_socat.Id);
        m_socat.WaitForExit();
        m_peer.Dispose();
        if (m_ownsDir)
        {
            Directory.Delete(Dir, true);
        }
    }
}
