/*
 * Carries one client request from a control session to the host: its command, sequence and session
 * IDs, the result to send back and its payload objects. The manager stack records which managers
 * the request has passed. The media classes describe a requested stream and the play and talk
 * controls sent for media.
 */
using System;
using System.Collections.Generic;

namespace CommonLib
{
    /// <summary>
    /// One request handed from a session to StrgClientMan and on to the host. m_lstData holds the
    /// payload objects.
    /// </summary>
    public class RequestObj
    {
        public ushort m_lSessionID;
        public REQ_TYPE m_nCommand;
        public byte m_nSubCommand;
        public ushort m_nSeqID;
        /// <summary>
        /// Starts as SUCCESS; whatever the host leaves here is what SendResXML returns to the
        /// client.
        /// </summary>
        public RES_CODE m_nResCode = RES_CODE.SUCCESS;
        public NIW_PROTOCOL_TYPE m_ProtocolType = NIW_PROTOCOL_TYPE.VNP;
        public int m_nParam;
        public int m_nParam2;
        public List<object> m_lstData = new List<object>();

        protected Stack<MAN_TYPE> m_stkManType = new Stack<MAN_TYPE>();

        public void PushManType(MAN_TYPE nManType)
        {
            m_stkManType.Push(nManType);
        }

        /// <summary>
        /// The last manager the request passed, or NONE before it has passed any.
        /// </summary>
        public MAN_TYPE PeekLastManType()
        {
            // Stack.Peek throws on an empty stack, so the count is checked first.
            return (m_stkManType.Count > 0) ? m_stkManType.Peek() : MAN_TYPE.NONE;
        }
    }

    public class MediaObj
    {
    }

    public class MediaReq
    {
        public uint m_nMediaID;
        public byte[] m_aOID = new byte[10];
        public STREAM_TYPE m_nStreamType;
        public PROTOCOL_TYPE m_nPtclType;
    }

    public class MediaCtrl
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public List<uint> m_lstMediaID = new List<uint>();
        public MEDIA_CONTROL m_nControl;
        public int m_nSpeed;
        public DateTime m_tStart;
        public int m_nTrackID;
    }

    public class MediaTalkCtrl
    {
        public byte[] m_btOID = new byte[10];
        public uint m_nUID;
        public MEDIA_CONTROL m_nControl;
        /// <summary>
        /// Null until audio data is set; the byte arrays for the OID start as ten zero bytes.
        /// </summary>
        public byte[] m_btFrameData;
    }

    public class MediaMultiTalkCtrl
    {
        public List<uint> m_lstUID = new List<uint>();
        public MEDIA_CONTROL m_nControl;
        public byte[] m_btFrameData;
    }
}
