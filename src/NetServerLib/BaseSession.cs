using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using CommonLib;
using CommonLib.Control;

namespace NetServerLib
{
    /// <summary>
    /// The 12 bytes that start every packet: "VNP", 0, the packet type, 1, 0 and the length of
    /// the rest of the packet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_header_tag
    {
        public fixed byte m_aMagic[4];
        public ushort m_nType;
        public byte m_nVersion;
        public byte m_nReserved;
        public int m_nLength;
    }

    /// <summary>
    /// One whole received packet, its vnp header included.
    /// </summary>
    public class RecvPacket
    {
        public RecvPacket(byte[] aBuffer)
        {
            Buffer = aBuffer;
        }

        public byte[] Buffer { get; private set; }
    }

    /// <summary>
    /// One connection. A stream socket is read and written directly or through the SslStream it
    /// was given, and each whole VNP packet it receives goes to OnReceive. A datagram socket only
    /// sends, to its remote end point.
    /// </summary>
    public abstract class BaseSession : IDisposable
    {
        public const int VNP_HEADER_SIZE = 12;

        public uint m_nSessID;
        public uint m_nParentSessID;
        public PROTOCOL_TYPE m_nPtclType;

        /// <summary>
        /// Raised once, after OnDisConnected.
        /// </summary>
        public event Action<BaseSession> Closed;

        protected Socket m_Sock;
        protected Stream m_Stream;
        protected EndPoint m_RemoteEP;
        private readonly object m_SendLock = new object();
        private int m_nDisConnected;

        public BaseSession(Socket Sock, SslStream sslStream, PROTOCOL_TYPE nPtclType)
        {
            m_Sock = Sock;
            m_nPtclType = nPtclType;
            if (sslStream != null)
                m_Stream = sslStream;
            else if (Sock.SocketType == SocketType.Stream)
                m_Stream = new NetworkStream(Sock);
        }

        public BaseSession(Socket Sock, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP)
            : this(Sock, null, nPtclType)
        {
            m_RemoteEP = RemoteEP;
        }

        public BaseSession(Socket Sock)
            : this(Sock, null, (Sock.SocketType == SocketType.Stream) ? PROTOCOL_TYPE.TCP : PROTOCOL_TYPE.PROTOCOL_UDP)
        {
        }

        public static uint GetTickCount()
        {
            return (uint)Environment.TickCount;
        }

        public bool IsConnected
        {
            get { return m_nDisConnected == 0; }
        }

        public int nSendSockBufferSize
        {
            get { return m_Sock.SendBufferSize; }
            set { m_Sock.SendBufferSize = value; }
        }

        public int nRecvSockBufferSize
        {
            get { return m_Sock.ReceiveBufferSize; }
            set { m_Sock.ReceiveBufferSize = value; }
        }

        public abstract void OnConnected(int nErrCode, object state);

        public abstract void OnDisConnected();

        protected abstract void OnReceive(RecvPacket packet);

        public virtual void OnBlockSendBuffer()
        {
            NVRUtil.OutputDebugString(1, this, "[ERROR] Send Buffer Full");
        }

        /// <summary>
        /// Runs OnConnected, then reads packets on a thread of its own until the connection ends.
        /// </summary>
        public void Start()
        {
            OnConnected(0, null);
            if (m_Stream != null)
            {
                Thread thread = new Thread(ReceiveLoop);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Closes the connection and runs OnDisConnected once; later calls do nothing.
        /// </summary>
        public void DisConnect()
        {
            if (Interlocked.Exchange(ref m_nDisConnected, 1) != 0)
                return;

            try
            {
                if (m_Stream != null)
                    m_Stream.Close();
            }
            catch (Exception)
            {
            }
            m_Sock.Close();

            OnDisConnected();

            Action<BaseSession> closed = Closed;
            if (closed != null)
                closed(this);
        }

        public virtual void Dispose()
        {
            DisConnect();
        }

        /// <summary>
        /// Sends the header, which starts with a vnp_header_tag, and nLength bytes of aBody from
        /// nOffset as one packet. The vnp length is set to what follows the vnp header.
        /// </summary>
        protected unsafe void BeginSendEx<T>(T* pHeader, byte[] aBody, int nOffset, int nLength) where T : unmanaged
        {
            ((vnp_header_tag*)pHeader)->m_nLength = sizeof(T) - VNP_HEADER_SIZE + nLength;

            byte[] aPacket = new byte[sizeof(T) + nLength];
            Marshal.Copy((IntPtr)pHeader, aPacket, 0, sizeof(T));
            Buffer.BlockCopy(aBody, nOffset, aPacket, sizeof(T), nLength);
            Send(aPacket);
        }

        protected unsafe void BeginSendEx<T>(T* pHeader, byte[] aBody) where T : unmanaged
        {
            BeginSendEx(pHeader, aBody, 0, aBody.Length);
        }

        private void Send(byte[] aPacket)
        {
            bool bFailed = false;

            Monitor.Enter(m_SendLock);
            try
            {
                if (!m_Sock.Poll(0, SelectMode.SelectWrite))
                    OnBlockSendBuffer();

                if (m_Stream != null)
                    m_Stream.Write(aPacket, 0, aPacket.Length);
                else if (m_RemoteEP != null)
                    m_Sock.SendTo(aPacket, m_RemoteEP);
                else
                    m_Sock.Send(aPacket);
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(1, this, "[ERROR] Send Fail! " + ex.Message);
                bFailed = true;
            }
            finally
            {
                Monitor.Exit(m_SendLock);
            }

            if (bFailed)
                DisConnect();
        }

        private void ReceiveLoop()
        {
            byte[] aHeader = new byte[VNP_HEADER_SIZE];
            try
            {
                while (ReadFull(aHeader, 0, VNP_HEADER_SIZE))
                {
                    byte[] aBuffer = new byte[VNP_HEADER_SIZE + BitConverter.ToInt32(aHeader, 8)];
                    Buffer.BlockCopy(aHeader, 0, aBuffer, 0, VNP_HEADER_SIZE);
                    if (!ReadFull(aBuffer, VNP_HEADER_SIZE, aBuffer.Length - VNP_HEADER_SIZE))
                        break;

                    try
                    {
                        OnReceive(new RecvPacket(aBuffer));
                    }
                    catch (Exception ex)
                    {
                        NVRUtil.OutputDebugString(2, this, "[EXCEPTION] BaseSession::ReceiveLoop " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read fails once the connection is reset, or closed from this end.
                if (IsConnected)
                    NVRUtil.OutputDebugString(1, this, "BaseSession::ReceiveLoop end " + ex.Message);
            }

            DisConnect();
        }

        private bool ReadFull(byte[] aBuffer, int nOffset, int nCount)
        {
            while (nCount > 0)
            {
                int nRead = m_Stream.Read(aBuffer, nOffset, nCount);
                if (nRead <= 0)
                    return false;
                nOffset += nRead;
                nCount -= nRead;
            }
            return true;
        }
    }
}
