/*
 * Runs the server side. Two TCP listeners each get their own accept thread, which hands every
 * accepted socket to the thread pool. There the socket is optionally wrapped in TLS, made a
 * control or media session, numbered, listed and started. Sessions leave the list through their
 * Closed event, and a timer disconnects control sessions whose heartbeat has expired. Look-ups
 * copy matching sessions out under the list's lock. Requests are tagged with this manager's type
 * and passed to the host's RequestHandler. Stop relies on the listeners and timer that Start
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using NetServerLib;

namespace DllStrgClientMan
{
    /// <summary>
    /// The class the host loads: it accepts the clients' control and media connections, keeps
    /// their sessions and hands every request to the host's handler.
    /// </summary>
    public class StrgClientMan
    {
        /// <summary>
        /// A control session is checked this often for an expired heartbeat.
        /// </summary>
        protected const int HEARTBEAT_CHECK_MS = 10000;

        /// <summary>
        /// The single instance is created when the type is first used.
        /// </summary>
        private static StrgClientMan m_Instance = new StrgClientMan();

        /// <summary>
        /// Shared by accept pool threads, Closed handlers and the timer; every access locks the
        /// list itself.
        /// </summary>
        protected List<BaseSession> m_lstSession = new List<BaseSession>();
        protected TcpListener m_ControlListener;
        protected TcpListener m_MediaListener;
        protected X509Certificate m_Certificate;
        protected Timer m_HeartBeatTimer;
        /// <summary>
        /// Incremented with Interlocked, so the first id is 1. Id 0 is never issued until the
        /// counter wraps, and MediaSession's zero check depends on that.
        /// </summary>
        private int m_nLastSessID;
        /// <summary>
        /// The int counter is cast to ushort, so the sequence wraps: 65535 is followed by 0.
        /// </summary>
        private int m_nLastSeqID;

        /// <summary>
        /// Set by the host: takes each request and returns its result.
        /// </summary>
        public Func<RequestObj, int> RequestHandler;

        public static StrgClientMan GetInstance()
        {
            return m_Instance;
        }

        public int nMediaPort { get; protected set; }

        public PROTOCOL_TYPE nProtocolType
        {
            // Always TCP.
            get { return PROTOCOL_TYPE.TCP; }
        }

        /// <summary>
        /// Listens for control and media connections. With a certificate each connection is
        /// authenticated as a TLS server.
        /// </summary>
        public void Start(int nControlPort, int nMediaPort, X509Certificate certificate = null)
        {
            m_Certificate = certificate;
            m_ControlListener = new TcpListener(IPAddress.Any, nControlPort);
            m_MediaListener = new TcpListener(IPAddress.Any, nMediaPort);
            m_ControlListener.Start();
            m_MediaListener.Start();
            // Reads back the port actually bound, so passing 0 lets the system pick a free port
            // and reports it here.
            this.nMediaPort = ((IPEndPoint)m_MediaListener.LocalEndpoint).Port;

            StartAccept(m_ControlListener, false);
            StartAccept(m_MediaListener, true);
            // The first check runs after 10 seconds and then every 10 seconds, on a thread-pool
            // thread.
            m_HeartBeatTimer = new Timer(CheckHeartBeat, null, HEARTBEAT_CHECK_MS, HEARTBEAT_CHECK_MS);
        }

        public void Stop()
        {
            m_HeartBeatTimer.Dispose();
            // Stopping the listeners makes the blocked AcceptSocket calls throw, which ends both
            // accept threads.
            m_ControlListener.Stop();
            m_MediaListener.Stop();
            // Iterates a snapshot, so RemoveSession, run by each DisConnect through Closed, can
            // change the list without breaking this loop.
            foreach (BaseSession session in GetSessionListWithType(typeof(BaseSession)))
                session.DisConnect();
        }

        public int Request(RequestObj req)
        {
            // Marks the request as coming through this manager before it is handed over.
            req.PushManType(MAN_TYPE.STRG_CLIENT_MAN);

            // The delegate is read once, so a concurrent change between the null check and the
            // call can't cause a failure.
            Func<RequestObj, int> handler = RequestHandler;
            if (handler == null)
            {
                NVRUtil.OutputDebugString(1, this, string.Format("[ERROR] No request handler, REQ[{0}] SEQ[{1}]", req.m_nCommand, req.m_nSeqID));
                return -1;
            }
            return handler(req);
        }

        public ushort GetNextSeqID()
        {
            return (ushort)Interlocked.Increment(ref m_nLastSeqID);
        }

        public BaseSession GetSession(uint nSessID)
        {
            // FirstOrDefault gives null when no session has that id.
            return FindSessions(s => s.m_nSessID == nSessID).FirstOrDefault();
        }

        public List<BaseSession> GetSessionListWithParentSessID(uint nParentSessID)
        {
            return FindSessions(s => s.m_nParentSessID == nParentSessID);
        }

        /// <summary>
        /// The media session under nParentSessID whose stream type has a flag of nStreamType.
        /// </summary>
        public BaseSession GetSessionWithParentSessID(uint nParentSessID, STREAM_TYPE nStreamType)
        {
            // A bitwise test, so a session whose stream type has several flags matches a request
            // for any one of them; for example, type 3 matches a request for 2.
            return FindSessions(s => s.m_nParentSessID == nParentSessID && s is MediaSession
                && (((MediaSession)s).nStreamType & nStreamType) != 0).FirstOrDefault();
        }

        public List<BaseSession> GetSessionListWithType(Type type)
        {
            // IsInstanceOfType also matches subclasses, so typeof(BaseSession) returns every
            // session.
            return FindSessions(s => type.IsInstanceOfType(s));
        }

        private List<BaseSession> FindSessions(Predicate<BaseSession> match)
        {
            Monitor.Enter(m_lstSession);
            List<BaseSession> lstReturn = m_lstSession.FindAll(match);
            Monitor.Exit(m_lstSession);
            return lstReturn;
        }

        private void StartAccept(TcpListener listener, bool bMedia)
        {
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    Socket sock;
                    try
                    {
                        sock = listener.AcceptSocket();
                    }
                    catch (Exception)
                    {
                        return; // the listener was stopped
                    }
                    // Session setup, including the TLS handshake, runs off the accept thread, so
                    // one slow client doesn't hold up the next accept.
                    ThreadPool.QueueUserWorkItem(state => AddSession(sock, bMedia));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void AddSession(Socket sock, bool bMedia)
        {
            BaseSession session;
            try
            {
                if (m_Certificate != null)
                {
                    // The NetworkStream owns the socket, so closing the SslStream also closes the
                    // socket.
                    SslStream sslStream = new SslStream(new NetworkStream(sock, true));
                    // Blocks until the handshake completes. A failed handshake throws into the
                    // catch, which closes the socket.
                    sslStream.AuthenticateAsServer(m_Certificate);
                    if (bMedia)
                        session = new MediaSession(sock, sslStream, PROTOCOL_TYPE.TCP);
                    else
                        session = new ControlSession(sock, sslStream, PROTOCOL_TYPE.TCP);
                }
                else if (bMedia)
                    session = new MediaSession(sock);
                else
                    session = new ControlSession(sock);
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(1, this, "[ERROR] Accept Fail! " + ex.Message);
                sock.Close();
                return;
            }

            // The id is set before the session is listed and started, so OnConnected and any
            // look-up already see it.
            session.m_nSessID = (uint)Interlocked.Increment(ref m_nLastSessID);
            // Subscribed before Start, so a connection that closes immediately is still removed
            // from the list.
            session.Closed += RemoveSession;
            Monitor.Enter(m_lstSession);
            m_lstSession.Add(session);
            Monitor.Exit(m_lstSession);
            // Runs OnConnected on this pool thread and then starts the session's receive thread.
            session.Start();
        }

        private void RemoveSession(BaseSession session)
        {
            Monitor.Enter(m_lstSession);
            // Remove does nothing if the session is no longer in the list.
            m_lstSession.Remove(session);
            Monitor.Exit(m_lstSession);
        }

        private void CheckHeartBeat(object state)
        {
            // A snapshot, because DisConnect triggers RemoveSession on the live list.
            foreach (BaseSession session in GetSessionListWithType(typeof(ControlSession)))
            {
                if (((ControlSession)session).IsExpiredHeartBeat())
                    session.DisConnect();
            }
        }
    }
}
