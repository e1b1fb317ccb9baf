/*
 * Tracks per-request streaming state, runs a media session's talk-audio reassembly, and keeps a
 * shared, lock-guarded registry of units looked up by UID or OID. MediaReqData keeps a five-second
 * ring of sent byte counts and a damped bandwidth level per client request. MediaSession resets
 * its sequences on connect and clears the matching requests' session link on disconnect. Its
 * dispatch methods collect sequenced audio packets until an end flag and then hand the joined
 * buffer to StrgClientMan as a control_talk request. ObjectCenter is the single instance that
 * DispatchAudioPacket uses to resolve the sender's OID to a unit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using CommonLib;
using NetServerLib;
using CommonLib.Control;
using System.Runtime.InteropServices;
using CommonLib.Units;

namespace DllStrgClientMan
{
    /// <summary>
    /// Per-request state for one media stream: identifiers, open flag, the owning MediaSession, a
    /// rolling sent-byte window and bandwidth-level bookkeeping.
    /// </summary>
    public class MediaReqData
    {
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetTickCount();
        public MediaReqData()
        {
            m_nSessID = 0;
            m_nUID = 0;
            m_nMediaID = 0;
            m_bMediaOpen = false;
            m_nSentBytePos = 0;
            // Starts at 1 here, while MediaSession starts its own max byte rate at 0.
            m_nMaxByteRate = 1;
            m_nBandWidthLevel = 0;
            m_nTickBandWidthLevel = 0;
            m_nIFrameSkipCount = 0;
            // Ten bytes, the only OID length that ObjectCenter.CompareOID treats as equal.
            m_aOID = new byte[10];
            // One bucket per second over a five-second ring, filled by SumSentByteCount and read
            // by nSentByteRate.
            m_arSentByteRate = new int[5];
            m_nSeqID = 0;
            m_sName = "";
            m_nFrameSequence = 0;
        }

        /// <summary>
        /// Adds the count to the bucket for the current second, which is tick seconds modulo 5. If
        /// the second has moved since the last call, every bucket after the old slot up to and
        /// including the new one is zeroed first, so stale totals from an earlier lap are dropped.
        /// Example: old slot 1, new slot 4 clears 2, 3 and 4, then adds to 4.
        /// </summary>
        public void SumSentByteCount(int nBitCount)
        {
            int			nCurPos,nPos;
            int []		pData;
	
            nCurPos = m_nSentBytePos;

            nPos = (int)(GetTickCount() / 1000)%m_arSentByteRate.Length;
            m_nSentBytePos = nPos;
	
            // Same slot as last time means the same second, or a whole lap later, so nothing is
            // cleared.
            if(nCurPos != nPos)
            {
                pData = m_arSentByteRate;
                do{				
                    nCurPos = (nCurPos+1)%pData.Length;
                    pData[nCurPos] = 0;
                }while(nCurPos != m_nSentBytePos);
            }
	
            m_arSentByteRate[m_nSentBytePos] += nBitCount;	
        }

        public int nMaxByteRate { 
            get { return m_nMaxByteRate; }
            set{  m_nMaxByteRate = value;}
        }

        /// <summary>
        /// Weighted mean of the five buckets by slot index, not by age. The weights are 1, 2, 3, 4
        /// and then 4 again for the last slot, so the divisor is always 14. Example: every bucket
        /// holding 1400 gives 19600 / 14 = 1400. The sums use long so large buckets don't overflow
        /// before the division.
        /// </summary>
        public int nSentByteRate {
            get {
                    int				nPos,nSize;
                    long				nRslt= 0;
                    long				nTemp;
                    int				nValue;
                    int []			pData;

                    long			nAB;

                    nAB = 0;

                    pData = m_arSentByteRate;
                    nSize = pData.Length;
                    for(nPos = 1; nPos <= nSize ; nPos++)
                    {
                        // The last slot reuses the weight of the one before it instead of taking
                        // 5.
                        if(nPos == nSize)
                            nValue = nPos-1;
                        else
                            nValue = nPos;

                        nTemp = nValue;
                        nRslt += pData[nPos-1]*nTemp;
                        nAB	  += nTemp;
                    }

                    return (int)(nRslt/nAB);
                }
            }

        /// <summary>
        /// A repeat of the previous level raises the weight, clamped to at most 5. Any other value
        /// resets the weight to 1. The old level then becomes the previous level, and the stored
        /// level is forced to at least 1. Example: level 3 with previous 3, setting 3 again moves
        /// the weight from 2 to 3.
        /// </summary>
        public int nBandWidthLevel 
        {
            get { return m_nBandWidthLevel; }
            set 
            { 
                if(m_nBandWidthLevelPre == value)
                    nBandWidthLevelWeight++;
                else
                    m_nBandWidthLevelWeight = 1;

                nBandWidthLevelPre = m_nBandWidthLevel;
                m_nBandWidthLevel = (value>0)? value : 1;
            }
        }

        public int nBandWidthLevelWeight
        {
            get { return m_nBandWidthLevelWeight; }
            // Clamped to the range 1 to 5; zero or negative gives 1.
            set { m_nBandWidthLevelWeight = (value>0)? ((value>5)?5:value) : 1; }
        }

        public int nBandWidthLevelPre 
        {
            get { return m_nBandWidthLevelPre; }
            set { m_nBandWidthLevelPre = (value>0)? value : 1 ;}
        }

        public uint nTickBandWidthLevel
        {
            set { m_nTickBandWidthLevel = value; }
            get { return m_nTickBandWidthLevel; }
        }

        public int nIFrameSkipCount {
            // Negative counts are stored as 0.
            set { m_nIFrameSkipCount = (value >= 0)? value : 0; }
            get { return m_nIFrameSkipCount; }
        }

        public ushort SeqID
        {
            get { return m_nSeqID; }
            set { m_nSeqID = value; }
        }

        public string GetInfo()
        {
            return String.Format("REQ[{0}],SESS[{1}],UID[{2}],MID[{3}],STREAMTYPE[{4}],OPEN[{5}]",
                                  m_nCommand, m_nSessID, m_nUID, m_nMediaID, m_nStreamType, m_bMediaOpen);
        }


        public REQ_TYPE m_nCommand;
        public UInt32 m_nSessID;
        public Byte[] m_aOID;
        public UInt32 m_nUID;	
        public UInt32 m_nMediaID;
        public STREAM_TYPE m_nStreamType;
        public bool m_bMediaOpen;
        /// <summary>
        /// Cleared by MediaSession.OnDisConnected while the request is locked.
        /// </summary>
        public MediaSession m_MediaSess = null;

        private int[] 		m_arSentByteRate;
        private int			m_nSentBytePos;
        private int			m_nMaxByteRate;
        private int			m_nBandWidthLevel;
        private UInt32		m_nTickBandWidthLevel;
        private int			m_nIFrameSkipCount;
        private UInt16		m_nSeqID;

        private int			m_nBandWidthLevelWeight;
        private int			m_nBandWidthLevelPre;

        public uint			m_nVideoCnt;
        public uint			m_nAudioCnt;
        public uint			m_nVideoSkipCnt;
        public uint			m_nAudioSkipCnt;
        public uint			m_nMetaDataCnt;
        public uint			m_nMetaDataSkipCnt;

        public string		m_sName;
        public UInt32		m_nFrameSequence;
    };

    public partial class MediaSession : BaseSession
    {
        /// <summary>
        /// Fills a protocol header in place: the magic bytes 'V','N','P',0, then the type given,
        /// version 1, and zero in reserved and length.
        /// </summary>
        public unsafe static void MakeVnpHeader(vnp_header_tag* pHeader, ushort nType)
        {
            pHeader->m_aMagic[0] = (byte)'V';
            pHeader->m_aMagic[1] = (byte)'N';
            pHeader->m_aMagic[2] = (byte)'P';
            pHeader->m_aMagic[3] = 0;

            pHeader->m_nType = nType;
            pHeader->m_nVersion = 1;
            pHeader->m_nReserved = 0;

            pHeader->m_nLength = 0;
        }

        /// <summary>
        /// All three constructors zero the frame and packet sequences and the block-send count, and
        /// each gives the session a fresh TalkAudioData.
        /// </summary>
        public MediaSession(Socket Sock,SslStream sslStream,PROTOCOL_TYPE nPtclType)
                    :base(Sock,sslStream,nPtclType)
        {
            this.m_nFrameSequence = 0;
            this.m_nPacketSequence = 0;
            this.m_nMaxByteRate = 0;
            this.m_nBlockSendBufferCnt = 0;
            this.m_nStreamType = 0;

            this.m_TalkData = new TalkAudioData();
        }

        public MediaSession(Socket Sock,PROTOCOL_TYPE nPtclType,System.Net.EndPoint RemoteEP)
                    :base(Sock,nPtclType,RemoteEP)
        {
            this.m_nFrameSequence = 0;
            this.m_nPacketSequence = 0;
            this.m_nMaxByteRate = 0;
            this.m_nBlockSendBufferCnt = 0;
            this.m_nStreamType = 0;

            this.m_TalkData = new TalkAudioData();
        }

        public MediaSession(Socket Sock):base(Sock)
        {
            this.m_nFrameSequence = 0;
            this.m_nPacketSequence = 0;
            this.m_nMaxByteRate = 0;
            this.m_nBlockSendBufferCnt = 0;

            // This overload has no protocol argument, so it forces UDP.
            base.m_nPtclType = PROTOCOL_TYPE.PROTOCOL_UDP;
            this.m_nStreamType = 0;

            this.m_TalkData = new TalkAudioData();
        }

        /// <summary>
        /// Each new connection restarts the sequences and parent link, has MediaCenter recalibrate
        /// bandwidth, and sets a 512 KiB send and 64 KiB receive socket buffer.
        /// </summary>
        public override void OnConnected(int nErrCode,Object state)
        {
            m_nParentSessID = 0;
            this.m_nFrameSequence = 0;
            this.m_nPacketSequence = 0;
            MediaCenter.GetInstance().CalibrateBandWidth();

            base.nSendSockBufferSize = 512*1024;
            base.nRecvSockBufferSize = 64*1024;
        }

        public override void OnDisConnected()
        {
            //media session 삭제
            foreach (MediaReqData ReqInfo in MediaCenter.GetInstance().GetMediaRequestListWithSessID(m_nParentSessID))
            {
                // Locks each request so the session link is not cleared while another thread is
                // using it.
                Monitor.Enter(ReqInfo);

                // STREAM_TYPE is tested as bit flags, so only requests that share a stream bit
                // with this session lose their link.
                if((ReqInfo.m_nStreamType & this.m_nStreamType) != 0)
                    ReqInfo.m_MediaSess = null;

                Monitor.Exit(ReqInfo);
            }

            // Dropping the media session also disconnects the control session registered under the
            // parent ID, if it still exists.
            BaseSession BaseSess = StrgClientMan.GetInstance().GetSession(m_nParentSessID);
            if(BaseSess != null)
            {
                CommonLib.Control.NVRUtil.OutputDebugString(String.Format("[MediaSession::OnDisConnected] ControlSession({0}) Disconnect ",m_nParentSessID));
                BaseSess.DisConnect();
            }
        }

        protected unsafe void BeginSendEx(MEDIA_HEADER* pHeader, Byte[] btFrame)
        {
            // Sends the whole frame from offset 0, taking its length from the header rather than
            // from the array.
            BeginSendEx(pHeader, btFrame, 0, pHeader->m_nFrameLength);
        }

        /// <summary>
        /// Grants every media object; the argument is not read.
        /// </summary>
        protected bool CheckMediaAuthority(CommonLib.MediaObj MedObj)
        {            
                return true;
        }

        /// <summary>
        /// Reassembles a talk audio clip, but only after talk has been acknowledged as started.
        /// Flag 0x01 marks the first packet and rewinds the buffer. Any other packet must carry the
        /// previous sequence plus one, wrapping at 16 bits (65535 is followed by 0), or it is
        /// dropped. Flag 0x02 marks the last packet: the header OID is resolved to a unit and the
        /// clip is sent as a control_talk request.
        /// </summary>
        protected unsafe void DispatchAudioPacket(MEDIA_HEADER* pHeader, Byte[] btFrame)
        {
            MediaTalkCtrl TalkCtrl;
            RequestObj Req;

            if (m_TalkData.m_nControl == MEDIA_CONTROL.media_ctrl_talk_start_ok)
            {
                if ((pHeader->m_nFlags & 0x01) == 0x01)
                    m_TalkData.m_nCurPos = 0;
                else if ((ushort)(m_TalkData.m_nSeqNum + 1) != pHeader->m_nSequence)
                    return;

                m_TalkData.AppendPacket(btFrame, pHeader->m_nSequence);
                if ((pHeader->m_nFlags & 0x02) == 0x02)
                {
                    TalkCtrl = new MediaTalkCtrl();
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)pHeader->m_aOID, TalkCtrl.m_btOID, 0, 10);
                    Unit unitObj = ObjectCenter.GetInstance().GetObject(TalkCtrl.m_btOID);
                    // If the OID matches no unit, the clip is not sent, and the collected bytes
                    // stay until the next first packet rewinds them.
                    if (unitObj == null)
                        return;
                    TalkCtrl.m_nUID = unitObj.m_nUID;
                    TalkCtrl.m_nControl = MEDIA_CONTROL.media_ctrl_talk_stop_ok;

                    TalkAudioData TalkData = m_TalkData;
                    byte[] bytes = TalkData.m_btFrameData;
                    int nCurpos = TalkData.m_nCurPos;

                    // The buffer is reused between clips and can be longer than this clip, so only
                    // the first m_nCurPos bytes are copied out.
                    if (nCurpos < bytes.Length)
                    {
                        Byte[] data = new byte[nCurpos];

                        Buffer.BlockCopy(bytes, 0, data, 0, nCurpos);

                        TalkCtrl.m_btFrameData = data;
                    }
                    else
                        TalkCtrl.m_btFrameData = bytes;

                    Req = new RequestObj();
                    // The session ID is cut to 16 bits for the request.
                    Req.m_lSessionID = (ushort)m_nSessID;
                    Req.m_nCommand = REQ_TYPE.control_talk;
                    Req.m_lstData.Add(TalkCtrl);

                    StrgClientMan.GetInstance().Request(Req);
                }
            }
        }

        /// <summary>
        /// Same reassembly as DispatchAudioPacket, but the recipients are the UID list carried in
        /// the extended header, so no OID lookup is made.
        /// </summary>
        protected unsafe void DispatchAudioPacket2(MEDIA_HEADER2* pHeader2, Byte[] btFrame)
        {
            MediaMultiTalkCtrl TalkCtrl;
            RequestObj Req;

            TalkAudioData TalkData = m_TalkData;

            if (TalkData.m_nControl == MEDIA_CONTROL.media_ctrl_talk_start_ok)
            {
                if ((pHeader2->m_nFlags & 0x01) == 0x01)
                    TalkData.m_nCurPos = 0;
                else if ((ushort)(TalkData.m_nSeqNum + 1) != pHeader2->m_nSequence)
                    return;

                m_TalkData.AppendPacket(btFrame, pHeader2->m_nSequence);
                if ((pHeader2->m_nFlags & 0x02) == 0x02)
                {
                    TalkCtrl = new MediaMultiTalkCtrl();

                    uint nUIDCount = pHeader2->m_nUIDCount;
                    // Caps the UID count at (2049 - 1) / 4 = 512 entries however large the
                    // header's count is.
                    uint nMaxUIDCount = (2049 - 0x01) / 4;
                    if (nUIDCount > nMaxUIDCount)
                        nUIDCount = nMaxUIDCount;

                    for (int i = 0; (uint)i < nUIDCount; i++)
                    {
                        TalkCtrl.m_lstUID.Add(pHeader2->m_aUID[i]);
                    }

                    TalkCtrl.m_nControl = MEDIA_CONTROL.media_ctrl_talk_stop_ok;

                    byte[] bytes = TalkData.m_btFrameData;
                    int nCurpos = TalkData.m_nCurPos;


                    if (nCurpos < bytes.Length)
                    {
                        Byte[] data = new byte[nCurpos];

                        Buffer.BlockCopy(bytes, 0, data, 0, nCurpos);

                        TalkCtrl.m_btFrameData = data;
                    }
                    else
                        TalkCtrl.m_btFrameData = bytes;

                    Req = new RequestObj();
                    Req.m_lSessionID = (ushort)m_nSessID;
                    Req.m_nCommand = REQ_TYPE.control_talk;
                    Req.m_lstData.Add(TalkCtrl);

                    StrgClientMan.GetInstance().Request(Req);
                }
            }
        }

        /// <summary>
        /// Growing buffer for one talk clip: m_nCurPos is the number of valid bytes and m_nSeqNum
        /// is the last accepted packet sequence.
        /// </summary>
        protected class TalkAudioData
        {
            public TalkAudioData()
            {
                m_nControl = MEDIA_CONTROL.media_ctrl_talk_start;
                m_nCurPos = 0;
                m_nSeqNum = 0;
                m_btFrameData = null;
            }

            /// <summary>
            /// Appends a frame at m_nCurPos and records its sequence. The first allocation is
            /// exactly the frame's size. Later the array grows only when needed, to the exact new
            /// length, keeping the valid bytes. Example: a 100-byte buffer holding 100 bytes plus a
            /// 40-byte frame becomes a 140-byte array. The array is never shrunk, so it is reused
            /// when a new clip starts.
            /// </summary>
            public void AppendPacket(Byte[] btFrame, int nSeqNum)
            {
                Byte[] bytes = m_btFrameData;

                if (bytes == null)
                {
                    m_btFrameData = new byte[btFrame.Length];
                }
                else
                {
                    int nLen = m_nCurPos + btFrame.Length;

                    if (bytes.Length < nLen)
                    {
                        Byte[] data = new byte[nLen];

                        Buffer.BlockCopy(bytes, 0, data, 0, m_nCurPos);
                        m_btFrameData = data;
                    }
                }

                Buffer.BlockCopy(btFrame, 0, m_btFrameData, m_nCurPos, btFrame.Length);
                m_nCurPos += btFrame.Length;
                m_nSeqNum = nSeqNum;
            }

            public MEDIA_CONTROL m_nControl;
            public int m_nCurPos;
            public int m_nSeqNum;
            public Byte[] m_btFrameData;
        }

        public CommonLib.Units.User m_User;

        public int nMaxByteRate {
            get { return m_nMaxByteRate; }
            set { m_nMaxByteRate = value; }
        }

        public STREAM_TYPE nStreamType {
            get { return m_nStreamType; }
        }

        /// <summary>
        /// Write-only; the dispatch methods collect audio only while this holds
        /// media_ctrl_talk_start_ok.
        /// </summary>
        public MEDIA_CONTROL nTalkControl
        {
            set { m_TalkData.m_nControl = value; }
        }

        /// <summary>
        /// Same damping as MediaReqData.nBandWidthLevel, except the weight clamp here allows up to
        /// 60.
        /// </summary>
        public int nBandWidthLevel
        {
            get { return m_nBandWidthLevel; }
            set 
            {
                if(nBandWidthLevelPre == value)
                    nBandWidthLevelWeight++;
                else
                    nBandWidthLevelWeight = 1;

                nBandWidthLevelPre = nBandWidthLevel;
                m_nBandWidthLevel = (value>0)?value : 1;
            }
        }

        public int nBandWidthLevelWeight
        {
            get { return m_nBandWidthLevelWeight; }
            // Clamped to the range 1 to 60; zero or negative gives 1.
            set { m_nBandWidthLevelWeight = (value>0)? ((value>60)?60:value) : 1; }
        }

        public int nBandWidthLevelPre {
            get { return m_nBandWidthLevelPre; }
            set { m_nBandWidthLevelPre = (value>0)? value : 1; }
        }

        public uint nTickBandWidthLevel
        {
            set { m_nTickBandWidthLevel = value; }
            get { return m_nTickBandWidthLevel; }
        }

        /// <summary>
        /// Stored as a signed int and cast both ways, so values above int.MaxValue do not survive
        /// the round trip.
        /// </summary>
        public uint nBlockSendBufferCnt
        {
            set { m_nBlockSendBufferCnt = (int)value; }
            get { return (uint)m_nBlockSendBufferCnt; }
        }

        protected UInt16 m_nFrameSequence;
        protected UInt16 m_nPacketSequence;
        protected int m_nMaxByteRate;
        protected TalkAudioData m_TalkData;
        protected STREAM_TYPE m_nStreamType;

        protected int   m_nBandWidthLevel;
        protected uint  m_nTickBandWidthLevel;
        protected int   m_nBandWidthLevelWeight;
        protected int   m_nBandWidthLevelPre;
        protected int m_nBlockSendBufferCnt;
    }

    /// <summary>
    /// Single shared registry of units. Every access locks m_lstUnit with Monitor, which is
    /// re-entrant, so members can call each other while holding the lock.
    /// </summary>
    public class ObjectCenter
    {
        /// <summary>
        /// Equality only, not ordering: returns 0 when both arrays are exactly 10 bytes long and
        /// match byte for byte, and -1 otherwise.
        /// </summary>
        public static int CompareOID(Byte[] btOID1, Byte[] btOID2)
        {
            if(btOID1.Length == 10 && btOID2.Length == 10)
            {
                for(int i = 0 ; i < 10 ; i++)
                {
                    if(btOID1[i] != btOID2[i])
                        return -1;
                }
                return 0;
            }

            return -1;
        }


        /// <summary>
        /// Same test against raw memory; reads 10 bytes from the pointer, so it must point to at
        /// least that many.
        /// </summary>
        public static unsafe int CompareOID2(Byte[] btOID, byte* ucOID)
        {
            if (btOID.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (btOID[i] != *(ucOID + i))
                    return -1;
            }

            return 0;
        }


        public ObjectCenter()
        {
            m_lstUnit = new List<Unit>();
        }

        public static ObjectCenter GetInstance()
        {
            return m_Instance;
        }

        public static void Release()
        {

        }

        /// <summary>
        /// Replaces any unit already registered under the same UID, so each UID appears at most
        /// once when added this way. The nested GetObject and DeleteObject calls take the lock
        /// again on the same thread.
        /// </summary>
        public void AddObject(Unit Obj)
        {
            Monitor.Enter(m_lstUnit);
            if (GetObject(Obj.m_nUID) != null)
                DeleteObject(Obj.m_nUID);

            m_lstUnit.Add(Obj);
            Monitor.Exit(m_lstUnit);
            return;
        }

        public void AddObjects(List<Unit> lstObj)
        {
            // The outer lock keeps other threads out for the whole batch. The inner enter and exit
            // only change the re-entry count.
            Monitor.Enter(m_lstUnit);

            foreach (Unit Obj in lstObj)
            {
                Monitor.Enter(m_lstUnit);
                if (GetObject(Obj.m_nUID) != null)
                    DeleteObject(Obj.m_nUID);

                m_lstUnit.Add(Obj);
                Monitor.Exit(m_lstUnit);
            }

            Monitor.Exit(m_lstUnit);
            return;
        }

        public void DeleteAllObjects()
        {
            Monitor.Enter(m_lstUnit);
            m_lstUnit.Clear();
            Monitor.Exit(m_lstUnit);
        }

        public void DeleteObject(uint nUID)
        {
            Monitor.Enter(m_lstUnit);
            // Returns as soon as it removes the unit, so the enumerator is never advanced after
            // the list has changed; only the first match is removed.
            foreach (Unit Obj in m_lstUnit)
            {
                if(Obj.m_nUID == nUID)
                {
                    m_lstUnit.Remove(Obj);
                    Monitor.Exit(m_lstUnit);
                    return;
                }
            }
            Monitor.Exit(m_lstUnit);
        }

        public void DeleteObjects(List<Unit> lstObj)
        {
            foreach (Unit Obj in lstObj)
            {
                uint nUID = Obj.m_nUID;
                // Locks per unit, not for the whole batch, so other threads may see the list
                // between removals.
                Monitor.Enter(m_lstUnit);
                foreach (Unit FoundUnit in m_lstUnit)
                {
                    if (FoundUnit.m_nUID == nUID)
                    {
                        m_lstUnit.Remove(FoundUnit);
                        // Stops enumerating right after Remove, before the modified list is read
                        // again.
                        break;
                    }
                }
                Monitor.Exit(m_lstUnit);
            }
        }

        public void DeleteObjectsWithParentUID(uint nUID)
        {
            Monitor.Enter(m_lstUnit);
            // Walks backward so RemoveAt does not shift entries that are still to be visited.
            for (int i = m_lstUnit.Count - 1; i >= 0; i--)
            {
                if (m_lstUnit[i].m_nParentPID == nUID)
                    m_lstUnit.RemoveAt(i);
            }
            Monitor.Exit(m_lstUnit);
        }

        /// <summary>
        /// An update is a replace by UID through AddObject.
        /// </summary>
        public void UpdateObject(Unit Obj)
        {
            AddObject(Obj);
        }

        public void UpdateObjects(List<Unit> lstObj)
        {
            AddObjects(lstObj);
        }

        /// <summary>
        /// Linear search by OID, returning the first match in list order. Only the exact types
        /// Device, Camera, Video, AlarmIn and AlarmOut are checked, because GetType() equality does
        /// not match subclasses. Units of other types are skipped.
        /// </summary>
        public Unit GetObject(Byte[] btOID)
        {
            Monitor.Enter(m_lstUnit);

            foreach (Unit FoundUnit in m_lstUnit)
            {
                Byte[] btCmp;

                if (FoundUnit.GetType() == typeof(Device))
                    btCmp = ((Device)FoundUnit).m_byteOID;
                else if (FoundUnit.GetType() == typeof(Camera))
                    btCmp = ((Camera)FoundUnit).m_byteOID;
                else if (FoundUnit.GetType() == typeof(Video))
                    btCmp = ((Video)FoundUnit).m_byteOID;
                else if (FoundUnit.GetType() == typeof(AlarmIn))
                    btCmp = ((AlarmIn)FoundUnit).m_byteOID;
                else if (FoundUnit.GetType() == typeof(AlarmOut))
                    btCmp = ((AlarmOut)FoundUnit).m_byteOID;
                else
                    btCmp = null;

                if (btCmp != null)
                {
                    if (CompareOID(btCmp, btOID) == 0)
                    {
                        Monitor.Exit(m_lstUnit);
                        return FoundUnit;
                    }
                }
            }

            Monitor.Exit(m_lstUnit);
            return null;
        }

        public Unit GetObject(uint nUID)
        {
            Monitor.Enter(m_lstUnit);

            foreach (Unit FoundUnit in m_lstUnit)
            {
                if (FoundUnit.m_nUID == nUID)
                {
                    Monitor.Exit(m_lstUnit);
                    return FoundUnit;
                }
            }

            Monitor.Exit(m_lstUnit);

            return null;
        }

        /// <summary>
        /// Matches only exact Camera instances, comparing the index after casting it to int.
        /// </summary>
        public Unit GetObjectFromActivationIndex(uint nIdx)
        {
            Monitor.Enter(m_lstUnit);

            foreach (Unit FoundUnit in m_lstUnit)
            {
                    if (FoundUnit.GetType() == typeof(Camera) &&
                        ((Camera)FoundUnit).m_nActivationIndex == (int)nIdx)
                    {
                        Monitor.Exit(m_lstUnit);
                        return FoundUnit;
                    }
            }

            Monitor.Exit(m_lstUnit);
            return null;
        }

        /// <summary>
        /// Exact type match; returns a new list, so later changes to the registry do not alter it.
        /// </summary>
        public List<Unit> GetObjects(Type type)
        {
            List<Unit> lstReturn = new List<Unit>();

            Monitor.Enter(m_lstUnit);
            foreach (Unit FoundUnit in m_lstUnit)
            {
                if (FoundUnit.GetType() == type)
                {
                    lstReturn.Add(FoundUnit);
                }
            }
            Monitor.Exit(m_lstUnit);

            return lstReturn;
        }


        //child uid 찾기
        public List<Unit> GetObjectsWithParentUID(uint nUID)
        {
            List<Unit> lstReturn = new List<Unit>();

            Monitor.Enter(m_lstUnit);
            foreach (Unit FoundUnit in m_lstUnit)
            {
                if (FoundUnit.m_nParentPID == nUID)
                {
                    lstReturn.Add(FoundUnit);
                }
            }
            Monitor.Exit(m_lstUnit);

            return lstReturn;
        }

        /// <summary>
        /// Same lookup as GetObject(uint).
        /// </summary>
        public Unit GetUnitWithUID(uint nUID)
        {
                Monitor.Enter(m_lstUnit);

                foreach (Unit FoundUnit in m_lstUnit)
                {
                    if (FoundUnit.m_nUID == nUID)
                    {
                        Monitor.Exit(m_lstUnit);
                        return FoundUnit;
                    }
                }

                Monitor.Exit(m_lstUnit);

                return null;
        }

        /// <summary>
        /// Finds the child Video of a camera whose OID byte 8 equals the profile index and returns
        /// its UID. If the camera is missing, no Video matches, or an exception is thrown, the
        /// camera's own UID is returned. Example: camera 7 with a child Video whose byte 8 is 1,
        /// asked for profile 1, returns that Video's UID.
        /// </summary>
        public uint GetVideoUIDWithCameraProfileIndex(uint nCameraUID, int nProfileIndex)
        {
                bool bExist = false;

                Monitor.Enter(m_lstUnit);

                try
                {
                    foreach (Unit Obj in m_lstUnit)
                    {
                        if (Obj.GetType() == typeof(Camera) && Obj.m_nUID == nCameraUID)
                            bExist = true;
                    }

                    if (bExist)
                    {
                        // GetObjectsWithParentUID takes the lock again on the same thread, and its
                        // result is a copy, so the loop does not enumerate m_lstUnit directly.
                        foreach (Unit Obj in GetObjectsWithParentUID(nCameraUID))
                        {
                            if (Obj.GetType() == typeof(Video) && ((Video)Obj).m_byteOID[8] == nProfileIndex)
                            {
                                Monitor.Exit(m_lstUnit);
                                return Obj.m_nUID;
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                }

                Monitor.Exit(m_lstUnit);

                return nCameraUID;
        }

        protected List<Unit> m_lstUnit;

        /// <summary>
        /// Created once when the type is first used; GetInstance returns this same object.
        /// </summary>
        public static ObjectCenter m_Instance = new ObjectCenter();
    };
}
