// Stand-in for an LED board on the network (the device the board SDK sends to). A TCP listener
// on 127.0.0.1 that reads the frames of the BXPanel SDK stand-in (lines "key=value", a frame ends
// with "."), records each one, answers "OK", and as a program prints each frame on one line.
// Usage: mono BXBoard.exe [port]   (default 9520)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class BXBoard : IDisposable
{
    readonly TcpListener listener;
    readonly List<Dictionary<string, string>> received = new List<Dictionary<string, string>>();

    /// <summary>Called with each frame as it arrives.</summary>
    public Action<Dictionary<string, string>> OnFrame;

    public BXBoard(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>The frames received so far, oldest first.</summary>
    public List<Dictionary<string, string>> Received { get { lock (received) return new List<Dictionary<string, string>>(received); } }

    void Accept()
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { } // stopped before this thread first waited
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var frame = new Dictionary<string, string>();
            string line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line != ".")
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) frame[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                        continue;
                    }
                    lock (received) received.Add(frame);
                    OnFrame?.Invoke(frame);
                    frame = new Dictionary<string, string>();
                    var ok = Encoding.ASCII.GetBytes("OK\n");
                    stream.Write(ok, 0, ok.Length);
                }
            }
            catch (IOException) { }
        }
    }

    static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
        }
        return sb.ToString();
    }

    public void Dispose() => listener.Stop();

    static void Main(string[] args)
    {
        var board = new BXBoard(args.Length > 0 ? int.Parse(args[0]) : 9520);
        board.OnFrame = f =>
        {
            var parts = new List<string>();
            foreach (var kv in f) parts.Add(kv.Key + "=" + kv.Value.Replace("\n", "\\n"));
            Console.WriteLine(string.Join(" ", parts));
        };
        Console.WriteLine("BXBoard listening on 127.0.0.1:" + board.Port);
        Thread.Sleep(Timeout.Infinite);
    }
}
