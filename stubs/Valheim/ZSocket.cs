// Stand-in for Valheim's ZSocket2: a TCP connection that carries ZPackages, each after its length; a thread reads them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public class ZSocket2
{
    readonly TcpClient m_socket;
    readonly NetworkStream m_stream;
    readonly ConcurrentQueue<ZPackage> m_pkgs = new ConcurrentQueue<ZPackage>();
    volatile bool m_closed;

    public ZSocket2(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_stream = socket.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket2" }.Start();
    }

    // Tries for a while, as a joining game waits for its host.
    public static ZSocket2 Connect(string host, int port, float seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(200))
        {
            var c = new TcpClient();
            try { c.Connect(host, port); return new ZSocket2(c); }
            catch (SocketException) { c.Dispose(); if (DateTime.UtcNow > until) return null; }
        }
    }

    public bool IsConnected() { return !m_closed; }
    public ZPackage Recv() { return m_pkgs.TryDequeue(out ZPackage p) ? p : null; }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (m_stream)
            try { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { m_closed = true; }
    }

    public void Close() { m_closed = true; m_socket.Close(); }

    void ReadLoop()
    {
        var len = new byte[4];
        try
        {
            while (ReadAll(len))
            {
                var data = new byte[BitConverter.ToInt32(len, 0)];
                if (!ReadAll(data)) break;
                m_pkgs.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        m_closed = true;
    }

    bool ReadAll(byte[] buf)
    {
        for (int n = 0, r; n < buf.Length; n += r)
            if ((r = m_stream.Read(buf, n, buf.Length - n)) <= 0) return false;
        return true;
    }
}
