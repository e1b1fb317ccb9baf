/*
 * A test client for the wire protocol. Vnp frames a packet, Send adds the command header, and Read
 * parses replies with the same offsets. The static constructor makes the StrgClientMan singleton
 * put every handed request into the shared Requests queue. NextRequest filters that queue by
 * session. Test parallelization is turned off because all tests share that queue and the
 * singleton.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonLib;
using DllStrgClientMan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A client end of the wire as README describes it, and the host's handler that records what it
/// is handed.
/// </summary>
public class Wire : IDisposable
{
    public static readonly BlockingCollection<RequestObj> Requests = new BlockingCollection<RequestObj>();

    static Wire()
    {
        // Every request the server hands on is queued for the tests and answered with 0.
        StrgClientMan.GetInstance().RequestHandler = req => { Requests.Add(req); return 0; };
    }

    /// <summary>
    /// The next request the host is handed from session nSessID; others are passed over.
    /// </summary>
    public static RequestObj NextRequest(uint nSessID)
    {
        RequestObj req;
        // Waits up to five seconds per take. Requests from other sessions are discarded, so a test
        // must read its own in order. Only the low 16 bits of nSessID are compared.
        while (Requests.TryTake(out req, 5000))
        {
            if (req.m_lSessionID == (ushort)nSessID)
                return req;
        }
        throw new Xunit.Sdk.XunitException("the host was handed no request");
    }

    public static void Drain()
    {
        RequestObj req;
        while (Requests.TryTake(out req)) { }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released for the server to take.
    /// </summary>
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return nPort;
    }

    /// <summary>
    /// A connected pair on loopback: Server is the accepted end.
    /// </summary>
    public static Wire Pair(out Socket Server)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The connect completes against the listener's backlog, so AcceptSocket can return the
        // server end afterwards on the same thread.
        Wire wire = new Wire(((IPEndPoint)listener.LocalEndpoint).Port);
        Server = listener.AcceptSocket();
        listener.Stop();
        return wire;
    }

    public readonly TcpClient Client;
    public Stream Stream;

    public Wire(int nPort)
    {
        Client = new TcpClient("127.0.0.1", nPort);
        Stream = Client.GetStream();
        // Reads fail after five seconds instead of blocking a test forever.
        Stream.ReadTimeout = 5000;
    }

    public static byte[] Vnp(ushort nType, byte[] aRest)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("VNP\0"));
        w.Write(nType);
        w.Write((byte)1);
        w.Write((byte)0);
        // The length counts only aRest. Read takes it from offset 8 of the 12-byte header.
        w.Write(aRest.Length);
        w.Write(aRest);
        return ms.ToArray();
    }

    /// <summary>
    /// A request: the 38-byte header, then the body.
    /// </summary>
    public void Send(VNP_CMD nCmd, ushort nSeqID, byte[] aBody, bool bXml)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // Body offsets: command 0, a zero byte at 2, sequence 3, an int at 5 and a uint at 9, both
        // zero here, the XML flag at 13, and 12 zero bytes up to 26.
        w.Write((ushort)nCmd);
        w.Write((byte)0);
        w.Write(nSeqID);
        w.Write(0);
        w.Write(0u);
        w.Write((byte)(bXml ? 1 : 0));
        w.Write(new byte[12]);
        w.Write(aBody);
        byte[] aPacket = Vnp((ushort)VNP_PACKET_TYPE.COMMAND, ms.ToArray());
        Stream.Write(aPacket, 0, aPacket.Length);
    }

    public void Send(VNP_CMD nCmd, ushort nSeqID, string strXml)
    {
        Send(nCmd, nSeqID, Encoding.UTF8.GetBytes(strXml), true);
    }

    public class Reply
    {
        public ushort Command, SeqID;
        public int Res;
        public uint SessionID;
        public byte[] Body;
        public string Xml { get { return Encoding.UTF8.GetString(Body); } }
    }

    public Reply Read()
    {
        byte[] aHeader = ReadFull(12);
        Assert.Equal("VNP", Encoding.ASCII.GetString(aHeader, 0, 3));
        byte[] aRest = ReadFull(BitConverter.ToInt32(aHeader, 8));
        Reply reply = new Reply();
        reply.Command = BitConverter.ToUInt16(aRest, 0);
        // Same offsets as Send writes: sequence at 3, result at 5, session at 9.
        reply.SeqID = BitConverter.ToUInt16(aRest, 3);
        reply.Res = BitConverter.ToInt32(aRest, 5);
        reply.SessionID = BitConverter.ToUInt32(aRest, 9);
        // The body is what follows the 26-byte command header.
        reply.Body = new byte[aRest.Length - 26];
        Array.Copy(aRest, 26, reply.Body, 0, reply.Body.Length);
        return reply;
    }

    public byte[] ReadFull(int nCount)
    {
        byte[] aBuffer = new byte[nCount];
        for (int nPos = 0; nPos < nCount; )
        {
            // Stream.Read may return fewer bytes than asked. A return of 0 means the peer closed,
            // which fails the test.
            int nRead = Stream.Read(aBuffer, nPos, nCount - nPos);
            Assert.True(nRead > 0, "the connection was closed");
            nPos += nRead;
        }
        return aBuffer;
    }

    /// <summary>
    /// True when nothing arrives within half a second.
    /// </summary>
    public bool Silent()
    {
        // 500000 microseconds is half a second. Data waiting or a close both make the socket
        // readable.
        return !Client.Client.Poll(500000, SelectMode.SelectRead);
    }

    /// <summary>
    /// True when the server end closes the connection within five seconds.
    /// </summary>
    public bool Closed()
    {
        // 5000000 microseconds is five seconds. Readable with no bytes available means the server
        // end closed.
        return Client.Client.Poll(5000000, SelectMode.SelectRead) && Client.Client.Available == 0;
    }

    public void Dispose()
    {
        Client.Close();
    }
}
