// Stand-in for the game: its network transport, as TCP over loopback with length-prefixed ZPackage frames, polled from ZNet.Update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

public class ZTcpSocket : ISocket, IDisposable
{
    const int MaxFrame = 64 * 1024 * 1024;
    readonly TcpClient m_client;
    readonly Task m_connect;
    readonly string m_address;
    readonly byte[] m_chunk = new byte[64 * 1024];
    readonly MemoryStream m_in = new MemoryStream();
    readonly Queue<byte[]> m_out = new Queue<byte[]>();
    int m_outSent;
    bool m_ready, m_closed;
    string m_remoteId;
    int m_sentBytes, m_recvBytes;

    // The account id each side sends as its first frame, as the platform's socket knows its remote user.
    public static string LocalId() => UserInfo.GetLocalUser().UserId.ToString();

    public ZTcpSocket(TcpClient accepted)
    {
        m_client = accepted;
        m_address = accepted.Client.RemoteEndPoint?.ToString() ?? "";
        Ready();
    }

    public ZTcpSocket(string host, int port)
    {
        m_client = new TcpClient();
        m_address = host + ":" + port;
        m_connect = m_client.ConnectAsync(host, port);
    }

    public bool IsConnecting() { Poll(); return !m_ready && !m_closed; }
    public bool IsConnected() { Poll(); return m_ready && !m_closed; }
    public string GetAddress() => m_address;
    // The remote account id (empty until its first frame arrived).
    public string GetHostName() => m_remoteId ?? "";

    /// <summary>
    /// Both qualities are fixed at 1 and the ping at 0, unlike a real platform socket, which
    /// measures them. The two byte figures are running totals since this socket was made, counted
    /// with their 4-byte length prefixes, not per-second rates.
    /// </summary>
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    { localQuality = remoteQuality = 1f; ping = 0; outByteSec = m_sentBytes; inByteSec = m_recvBytes; }

    void Ready()
    {
        m_ready = true;
        m_client.NoDelay = true;
        m_client.Client.Blocking = false;
        ZPackage id = new ZPackage();
        id.Write(LocalId());
        Send(id);
    }

    void Poll()
    {
        if (m_ready || m_closed || m_connect == null || !m_connect.IsCompleted) return;
        if (m_connect.IsCompletedSuccessfully) Ready();
        else Close();
    }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] body = pkg.GetArray();
        byte[] frame = new byte[body.Length + 4];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        m_out.Enqueue(frame);
        m_sentBytes += frame.Length;
        Flush();
    }

    void Flush()
    {
        if (!m_ready) return;
        while (!m_closed && m_out.Count > 0)
        {
            byte[] frame = m_out.Peek();
            int n = m_client.Client.Send(frame, m_outSent, frame.Length - m_outSent, SocketFlags.None, out SocketError error);
            if (error == SocketError.WouldBlock) return;
            if (error != SocketError.Success) { Close(); return; }
            m_outSent += n;
            if (m_outSent < frame.Length) return;
            m_out.Dequeue();
            m_outSent = 0;
        }
    }

    public ZPackage Recv()
    {
        Poll();
        if (!m_ready) return null;
        Flush();
        while (!m_closed)
        {
            int n = m_client.Client.Receive(m_chunk, 0, m_chunk.Length, SocketFlags.None, out SocketError error);
            if (error == SocketError.WouldBlock) break;
            if (error != SocketError.Success || n == 0) { Close(); break; }
            m_in.Position = m_in.Length;
            m_in.Write(m_chunk, 0, n);
            m_recvBytes += n;
        }
        while (true)
        {
            byte[] data = m_in.GetBuffer();
            if (m_in.Length < 4) return null;
            int length = BitConverter.ToInt32(data, 0);
            if (length < 0 || length > MaxFrame) { Close(); return null; }
            if (m_in.Length < 4 + length) return null;
            byte[] body = new byte[length];
            Array.Copy(data, 4, body, 0, length);
            int rest = (int)m_in.Length - 4 - length;
            Array.Copy(data, 4 + length, data, 0, rest);
            m_in.SetLength(rest);
            ZPackage pkg = new ZPackage(body);
            if (m_remoteId == null) { m_remoteId = pkg.ReadString(); continue; }
            return pkg;
        }
    }

    // What is still queued goes out (blocking, briefly) before the connection closes.
    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        try
        {
            if (m_ready)
            {
                m_client.Client.Blocking = true;
                m_client.Client.SendTimeout = 1000;
                foreach (byte[] frame in m_out) { m_client.Client.Send(frame, m_outSent, frame.Length - m_outSent, SocketFlags.None); m_outSent = 0; }
                m_client.Client.Shutdown(SocketShutdown.Both);
            }
        }
        catch (Exception) { }
        m_out.Clear();
        m_client.Close();
    }

    public void Dispose() => Close();
}

// The server's end: accepts loopback connections on the port the host chose (0 lets the system pick one).
public class ZTcpListener
{
    readonly TcpListener m_listener;

    public ZTcpListener(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    public ZTcpSocket Accept() => m_listener.Pending() ? new ZTcpSocket(m_listener.AcceptTcpClient()) : null;

    public void Stop() => m_listener.Stop();
}
