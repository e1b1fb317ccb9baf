/*
 * Turns one client's control-channel commands into requests passed to StrgClientMan. Most Req_
 * handlers decode either a fixed binary struct or the XML body that starts HEADER_SIZE bytes into
 * the packet. They resolve the target unit in ObjectCenter by UID or 10-byte OID, check its exact
 * runtime type, and forward a RequestObj stamped with this session's ID and the client's sequence
 * number. Many XML handlers answer a failed lookup themselves through a Res_ method, and a few
 * commands are answered locally. The talk UID list and the request queue are each locked on
 * themselves. OnConnected resets state, and OnDisConnected stops open talk and closes child
 * sessions.
 */
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonUtil;
using DataXmlHelper;
using Microsoft.Win32;
using MSLib.MSInfo;
using NetServerLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace DllStrgClientMan
{
    public partial class ControlSession : BaseSession, IDisposable
    {
        /// <summary>
        /// Credentials from the latest login are written into this one object, and the same
        /// instance is placed in each login request. GetDataSearchTokenCount reads its
        /// m_nFuncPermission across every control session.
        /// </summary>
        public User m_User;

        /// <summary>
        /// UIDs of cameras for which this session sent TALK_START with no matching stop yet.
        /// Duplicates are kept, so starting the same camera twice leaves two entries. Every access
        /// locks the list itself, and OnDisConnected sends TALK_STOP for whatever remains.
        /// </summary>
        protected List<uint> m_lstTalkUID;

        /// <summary>
        /// Requests waiting to be forwarded by RequestEx, in arrival order. Req_MediaClose routes
        /// its close through it, and OnConnected empties it.
        /// </summary>
        protected Queue<RequestObj> m_ReqQueue;
        /// <summary>
        /// Gate for draining m_ReqQueue. It is created signaled so the first RequestEx call can
        /// take it. A successful zero-timeout wait resets it until the drain sets it again.
        /// </summary>
        protected System.Threading.AutoResetEvent m_ReqEvent;
        /// <summary>
        /// Set to 0 by both constructors and by OnConnected. GetDataSearchTokenCount counts
        /// sessions where it is above 0.
        /// </summary>
        protected int m_nSearchCount;
        /// <summary>
        /// Byte offset at which the XML body starts in a received packet. GetElement,
        /// GetElementExtra and Req_OverlapTrackSearchXML all parse from it. It is static and not
        /// readonly, so changing it affects every session at once.
        /// </summary>
        protected static int HEADER_SIZE = 38;
        /// <summary>
        /// Tick value of the latest connect or XML heartbeat, compared against the current tick in
        /// IsExpiredHeartBeat.
        /// </summary>
        protected uint m_tHeartbeat;
        /// <summary>
        /// Read and written only through GetProtocolType and SetProtocolType. The handlers choose
        /// XML or binary handling by which method is called, not from this field.
        /// </summary>
        protected NIW_PROTOCOL_TYPE m_protocolType;

        /// <summary>
        /// Both constructors build the same starting state: zero counters, an empty User, an empty
        /// talk list and queue, and a signaled gate event. This one hands the socket and SSL stream
        /// to the base with PROTOCOL_TYPE.TCP.
        /// </summary>
        public ControlSession(Socket Sock, SslStream stream, PROTOCOL_TYPE nPtclType)
            : base(Sock, stream, PROTOCOL_TYPE.TCP)
        {
            m_nSearchCount = 0;
            m_tHeartbeat = 0;
            m_User = new CommonLib.Units.User();

            m_lstTalkUID = new List<uint>();

            m_ReqQueue = new Queue<RequestObj>();
            m_ReqEvent = new System.Threading.AutoResetEvent(true);
        }

        /// <summary>
        /// Plain-socket variant. The base receives only the socket, and the rest of the setup
        /// matches the SSL constructor.
        /// </summary>
        public ControlSession(Socket Sock)
            : base(Sock)
        {
            m_nSearchCount = 0;
            m_tHeartbeat = 0;
            m_User = new CommonLib.Units.User();

            m_lstTalkUID = new List<uint>();

            m_ReqQueue = new Queue<RequestObj>();
            m_ReqEvent = new System.Threading.AutoResetEvent(true);
        }

        /// <summary>
        /// Called from Dispose(true). It removes this session's media requests, the same step
        /// OnDisConnected begins with.
        /// </summary>
        private void ReleaseResources()
        {
            this.DeleteAllMediaRequest();
        }

        /// <summary>
        /// Parses the packet buffer from HEADER_SIZE onward and returns the root element. The
        /// helper also comes back through the ref argument, so callers can reach its Document, as
        /// Req_LogInXML does.
        /// </summary>
        protected XElement GetElement(RecvPacket packet, ref XMLHelper xmlHelper)
        {
            xmlHelper = new XMLHelper(packet.Buffer, HEADER_SIZE);
            return xmlHelper.GetRootElement();
        }
        /// <summary>
        /// Same as GetElement, except that the XMLHelper is built with an extra true argument.
        /// </summary>
        protected XElement GetElementExtra(RecvPacket packet, ref XMLHelper xmlHelper)
        {
            xmlHelper = new XMLHelper(packet.Buffer, HEADER_SIZE, true);
            return xmlHelper.GetRootElement();
        }

        /// <summary>
        /// Copies as many bytes as both sides allow, the smaller of the two sizes. With
        /// sizeReceiver 100 and sizeSender 120 it copies 100, and with 120 and 100 it also copies
        /// 100, so nothing is written past sizeReceiver. vnp points to the IntPtr that holds the
        /// destination address.
        /// </summary>
        protected unsafe void CopyPacketToVNPStruct(byte[] aPackData, int offset, IntPtr* vnp, int sizeReceiver, int sizeSender)
        {
            if (sizeReceiver >= sizeSender)
            {
                Marshal.Copy(aPackData, offset, *vnp, sizeSender);
            }
            else
            {
                Marshal.Copy(aPackData, offset, *vnp, sizeReceiver);
            }
        }

        /// <summary>
        /// Maps a MEDIA_CONTROL value to the numeric code used on the binary side, the reverse of
        /// the switch in Req_MediaControl. STEP becomes 5 for a positive speed and 6 for zero or
        /// negative, so speed -1 gives 6. Any value not listed, including the TALK controls, yields
        /// 0.
        /// </summary>
        protected static int MedCtrlCode2VnpCtrl(MEDIA_CONTROL nMedCtrlCode, int nSpeed)
        {
            switch (nMedCtrlCode)
            {
                case MEDIA_CONTROL.STOP: return 1;
                case MEDIA_CONTROL.PLAY: return 2;
                case MEDIA_CONTROL.PAUSE: return 3;
                case MEDIA_CONTROL.SEEK: return 4;
                case MEDIA_CONTROL.STEP: return (nSpeed > 0) ? 5 : 6;
                case MEDIA_CONTROL.EOS: return 9;
            }
            return 0;
        }
        /// <summary>
        /// Runs when the connection is established. It sets 64 KiB send and receive buffers and
        /// stamps the heartbeat, so IsExpiredHeartBeat does not report a fresh session as expired.
        /// It then clears the request queue under its lock, so nothing queued on an earlier
        /// connection is forwarded.
        /// </summary>
        public override void OnConnected(int nErrCode, object state)
        {
            this.nSendSockBufferSize = 65536;
            this.nRecvSockBufferSize = 65536;

            m_tHeartbeat = NetServerLib.BaseSession.GetTickCount();
            m_nSearchCount = 0;

            Monitor.Enter(m_ReqQueue);
            m_ReqQueue.Clear();
            Monitor.Exit(m_ReqQueue);
        }
        /// <summary>
        /// Tears the session down in three steps. It drops this session's media requests, sends
        /// TALK_STOP for every camera still in m_lstTalkUID, and then disconnects each session
        /// whose parent is this one.
        /// </summary>
        public override void OnDisConnected()
        {
            this.DeleteAllMediaRequest();

            // The list stays locked while the stop requests are built and sent. AddTalkUID and
            // DeleteTalkUID on other threads wait until the list has been cleared.
            Monitor.Enter(m_lstTalkUID);
            {
                // UIDs no longer found in ObjectCenter are skipped. The stop request for each of
                // the others takes a new sequence number from StrgClientMan, because there is no
                // client header to echo.
                foreach (uint uid in m_lstTalkUID)
                {
                    Unit unitObj = ObjectCenter.GetInstance().GetObject(uid);
                    if (unitObj == null)
                        continue;

                    MediaTalkCtrl cmd = new MediaTalkCtrl();

                    byte[] OID = cmd.m_btOID;
                    // The unit is treated as a Camera, and its OID is copied for as many bytes as
                    // the command's OID buffer holds.
                    System.Buffer.BlockCopy(((Camera)unitObj).m_byteOID, 0, OID, 0, OID.Length);

                    cmd.m_nUID = unitObj.m_nUID;
                    cmd.m_nControl = MEDIA_CONTROL.TALK_STOP;

                    RequestObj req = new RequestObj();
                    req.m_lSessionID = (ushort)this.m_nSessID;
                    req.m_nCommand = REQ_TYPE.MEDIA_CONTROL;
                    req.m_nSeqID = StrgClientMan.GetInstance().GetNextSeqID();
                    req.m_lstData.Add(cmd);
                    StrgClientMan.GetInstance().Request(req);
                }
                // Cleared after the loop, so each entry, duplicates included, received exactly one
                // stop here and none is sent again later.
                m_lstTalkUID.Clear();
            }
            Monitor.Exit(m_lstTalkUID);

            // Child sessions are found by this session's ID as their parent. A null list means
            // there is nothing to close.
            List<BaseSession> lstSession = StrgClientMan.GetInstance().GetSessionListWithParentSessID(this.m_nSessID);
            if (lstSession != null)
            {
                foreach (BaseSession session in lstSession)
                {
                    session.DisConnect();
                }
            }
        }
        /// <summary>
        /// Only logs that the control response buffer is full.
        /// </summary>
        public override void OnBlockSendBuffer()
        {
            CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR] Control Response Buffer Full"));
        }


        /// <summary>
        /// Closes media stream nMid on camera nUID for this client. It returns -1 without any reply
        /// when the UID is unknown or is not exactly a Camera. When MediaCenter holds no request
        /// for nMid, it replies at once through Res_MediaRequestXML with
        /// MEDIA_CLOSE_MEDIA_INFO_ERROR. Otherwise it marks the media closed and sends the close
        /// through RequestEx.
        /// </summary>
        public int Req_MediaClose(uint nUID, uint nMid)
        {
            MediaReq req;
            RequestObj reqobj = new RequestObj();
            // XML protocol is set first, so both the error reply and the forwarded close use the
            // XML form.
            reqobj.m_ProtocolType = CommonLib.NIW_PROTOCOL_TYPE.XML;
            req = new MediaReq();
            Unit unitObj = ObjectCenter.GetInstance().GetObject(nUID);
            if (unitObj == null)
            {
                CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR] NO OBJECT, UID({0}) does not have in ObjectCenter", nUID));
                return -1;
            }
            // Exact type comparison: a subclass of Camera is rejected as well.
            if (unitObj.GetType() != typeof(Camera))
            {
                CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR] ERR_INVALID_OBJECT, UID({0}) is not Camera", nUID));
                return -1;
            }

            req.m_nMediaID = nMid;
            // Copies the first 10 bytes of the camera's OID into the request.
            System.Buffer.BlockCopy(((Camera)unitObj).m_byteOID, 0, req.m_aOID, 0, 10);

            // A fresh sequence number is taken because this close has no client header to echo.
            reqobj.m_nSeqID = StrgClientMan.GetInstance().GetNextSeqID();

            MediaReqData MedReqData = MediaCenter.GetInstance().GetMediaRequest(req.m_nMediaID);
            if (MedReqData == null)
            {
                reqobj.m_nResCode = CommonLib.RES_CODE.MEDIA_CLOSE_MEDIA_INFO_ERROR;
                // Logs the MID, the 10 OID bytes as two-digit hex, the stream and protocol types
                // and the result code before replying.
                CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR] [REQ/RES] " +
                    "[CMD({0}/{1}),SEQ({2}),ReqMan({3}),SID({4})]",
                    reqobj.m_nCommand, reqobj.m_nSubCommand, reqobj.m_nSeqID, reqobj.PeekLastManType(), reqobj.m_lSessionID) +
                    Utility.NiwFormat(" : MID({0}),OID({1:X02}{2:X02}{3:X02}{4:X02}{5:X02}{6:X02}{7:X02}{8:X02}{9:X02}{10:X02}),"
                    + "TYPE({11}),PTYPE({12}),RES({13}),TIME({14})",
                    req.m_nMediaID, req.m_aOID[0], req.m_aOID[1], req.m_aOID[2],
                    req.m_aOID[3], req.m_aOID[4], req.m_aOID[5], req.m_aOID[6],
                    req.m_aOID[7], req.m_aOID[8], req.m_aOID[9], req.m_nStreamType,
                    req.m_nPtclType, reqobj.m_nResCode, System.DateTime.Now));

                return this.Res_MediaRequestXML(reqobj);
            }
            // The stream type recorded when the media was opened is carried into the close
            // request.
            req.m_nStreamType = MedReqData.m_nStreamType;

            // The media is marked closed before the request is queued, so the flag changes
            // whatever happens to the forwarded close.
            MedReqData.m_bMediaOpen = false;

            reqobj.m_lSessionID = (ushort)this.m_nSessID;
            reqobj.m_nCommand = REQ_TYPE.MEDIA_CLOSE;
            reqobj.m_lstData.Add(req);

            // RequestEx queues the close and drains the queue, and it returns 0 whatever the
            // outcome of the forwarded request.
            return RequestEx(reqobj);
        }
        /// <summary>
        /// Each BeginSendEx overload that takes an XMLHelper sets the header's XML-body flag,
        /// serializes the document and hands the bytes to the byte-array BeginSendEx. This one
        /// takes an event header instead of a command header.
        /// </summary>
        protected unsafe void BeginSendEx(evt_header_tag* pHeader, XMLHelper xmlhelper)
        {
            pHeader->m_nHasXmlBody = 1;

            byte[] bXmlData = xmlhelper.XmlToArray();
            BeginSendEx(pHeader, bXmlData);
        }
        /// <summary>
        /// Sends XML followed by a raw payload: SumArray joins the serialized XML and aBuffer into
        /// one array, XML first.
        /// </summary>
        protected unsafe void BeginSendEx(cmd_header_tag* pHeader, XMLHelper xmlhelper, byte[] aBuffer)
        {
            pHeader->m_nHasXmlBody = 1;

            byte[] bXmlData = xmlhelper.XmlToArray();
            BeginSendEx(pHeader, XMLHelper.SumArray(new byte[][] { bXmlData, aBuffer }));
        }
        /// <summary>
        /// Command-header form with the XML as the whole body.
        /// </summary>
        protected unsafe void BeginSendEx(cmd_header_tag* pHeader, XMLHelper xmlhelper)
        {
            pHeader->m_nHasXmlBody = 1;

            byte[] bXmlData = xmlhelper.XmlToArray();
            BeginSendEx(pHeader, bXmlData);
        }

        /// <summary>
        /// Binary login. It copies the fixed ID and password fields into the session's m_User and
        /// forwards CAMERA_LOG_IN with the client's sequence number. The request is marked XML only
        /// when protocolType says so; otherwise its protocol type keeps its initial value.
        /// </summary>
        protected unsafe int Req_LogIn(cmd_header_tag* pHeader, vnp_req_login_tag* pReq, NIW_PROTOCOL_TYPE protocolType)
        {
            NVRUtil.ConvertCharToString(pReq->m_szID, ref m_User.m_strName);
            NVRUtil.ConvertCharToString(pReq->m_szPassword, ref m_User.m_strPassword);

            RequestObj reqObj = new RequestObj();
            reqObj.m_lSessionID = (ushort)this.m_nSessID;
            reqObj.m_nCommand = REQ_TYPE.CAMERA_LOG_IN;
            reqObj.m_nSeqID = pHeader->m_nSeqID;
            reqObj.m_lstData.Add(m_User);

            if (protocolType == CommonLib.NIW_PROTOCOL_TYPE.XML)
            {
                reqObj.m_ProtocolType = CommonLib.NIW_PROTOCOL_TYPE.XML;
            }

            return StrgClientMan.GetInstance().Request(reqObj);
        }
        /// <summary>
        /// XML login. It reads id and password from the root element and forwards CAMERA_LOG_IN
        /// marked as XML.
        /// </summary>
        protected unsafe int Req_LogInXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);
            this.m_User.m_strName = (XMLHelper.GetAttribute(xmlData, "id"));

            // Only the presence of the attribute matters, not its value. When it is absent, the
            // flag keeps whatever value m_User already holds.
            if (xmlhelper.Document.Root.Attribute("is_password_encryption") != null)
            {
                m_User.m_nPasswordEncryted = 1;
            }
            m_User.m_strPassword = (XMLHelper.GetAttribute(xmlData, "password"));

            RequestObj req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.CAMERA_LOG_IN;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(m_User);

            return StrgClientMan.GetInstance().Request(req);
        }
        /// <summary>
        /// Answers logout locally with SUCCESS by calling BeginSendEx with 0 as its second
        /// argument. Nothing is forwarded to StrgClientMan, and the method returns 0.
        /// </summary>
        protected unsafe int Req_LogOut(cmd_header_tag* pHeader)
        {
            pHeader->m_nRes = (int)RES_CODE.SUCCESS;

            BeginSendEx(pHeader, 0);

            return 0;
        }
        /// <summary>
        /// Answers locally with a MEDIA_INFO element carrying the media protocol and port from
        /// StrgClientMan, plus the host's timezone offset and a daylight flag.
        /// </summary>
        protected unsafe int Req_MediaInfoXML(cmd_header_tag* pHeader)
        {
            XMLHelper xmlelement = new XMLHelper("MEDIA_INFO");
            xmlelement.SetAttribute("protocol", (int)StrgClientMan.GetInstance().nProtocolType);
            xmlelement.SetAttribute("port", StrgClientMan.GetInstance().nMediaPort);

            // The C runtime timezone state and .NET's cached TimeZoneInfo are both refreshed
            // first, so a timezone change made while the process runs appears in the reply.
            Module1._tzset();
            TimeZoneInfo.ClearCachedData();
            
            TimeZoneInfo tz = TimeZoneInfo.Local;
            bool isDaylight = tz.IsDaylightSavingTime(DateTime.Now);

            // The offset sent is the C runtime timezone value, not one taken from TimeZoneInfo.
            int* timezone = Module1.__timezone();
            xmlelement.SetAttribute("timezone", *timezone);

            // Daylight is reported as 1 only when .NET says the current moment is in daylight time
            // and the runtime daylight value is exactly 1. Any other combination sends 0.
            if (isDaylight && *Module1.__daylight() == 1)
            {
                xmlelement.SetAttribute("daylight", "1");
            }
            else
            {
                xmlelement.SetAttribute("daylight", "0");
            }

            BeginSendEx(pHeader, xmlelement);

            return 0;
        }

        /// <summary>
        /// Starts or stops two-way audio on a camera given by its 10-byte OID; a zero m_nStart
        /// means start. The talk UID list is updated before forwarding, so OnDisConnected can stop
        /// any talk still open.
        /// </summary>
        protected unsafe int Req_MediaTalkControl(cmd_header_tag* pHeader, vnp_media_talk_tag* pReq)
        {
            MediaTalkCtrl cmd = new MediaTalkCtrl();

            Marshal.Copy((IntPtr)pReq->m_aOID, cmd.m_btOID, 0, 10);

            // Returns -1 with no reply when the OID is unknown or the unit is not exactly a
            // Camera.
            Unit unitObj = ObjectCenter.GetInstance().GetObject(cmd.m_btOID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            cmd.m_nUID = unitObj.m_nUID;

            if (pReq->m_nStart == 0)
            {
                cmd.m_nControl = MEDIA_CONTROL.TALK_START;

                AddTalkUID(unitObj.m_nUID);
            }
            else
            {
                cmd.m_nControl = MEDIA_CONTROL.TALK_STOP;

                // Removes one matching entry. A stop for a UID not in the list is still forwarded
                // to StrgClientMan.
                DeleteTalkUID(unitObj.m_nUID);
            }

            RequestObj req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.MEDIA_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            // If this session has a child TALK session that is a MediaSession, that session is
            // told the new control state before the request goes out.
            BaseSession session = StrgClientMan.GetInstance().GetSessionWithParentSessID(this.m_nSessID, CommonLib.STREAM_TYPE.TALK);
            if (session != null && session.GetType() == typeof(MediaSession))
            {
                ((MediaSession)session).nTalkControl = cmd.m_nControl;
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Binary playback control for an open media stream. It returns 65535 when MediaCenter has
        /// no request for the media ID, and -1 when the stored OID does not resolve to a Camera.
        /// The camera comes from the OID kept with the media request, not from the client packet.
        /// </summary>
        protected unsafe int Req_MediaControl(cmd_header_tag* pHeader, vnp_search_control_tag* pReq)
        {
            MediaCtrl cmd = new MediaCtrl();

            MediaReqData MedReqData = MediaCenter.GetInstance().GetMediaRequest((uint)pReq->m_nMediaID);
            if (MedReqData == null)
                return 65535;

            Unit unitObj = ObjectCenter.GetInstance().GetObject(MedReqData.m_aOID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            cmd.m_nUID = unitObj.m_nUID;
            cmd.m_nParentUID = unitObj.m_nParentPID;

            cmd.m_lstMediaID.Add((uint)pReq->m_nMediaID);

            // The client code is shifted down by one: 1 STOP, 2 PLAY, 3 PAUSE, 4 SEEK, 5 step
            // forward, 6 step back, 9 EOS. For example, m_nSearchCtrl 6 gives case 5, STEP with
            // speed -1. Codes 7 and 8, and any value outside 1 to 9, leave control and speed as
            // the new MediaCtrl set them.
            switch (pReq->m_nSearchCtrl - 1)
            {
                case 0:
                    cmd.m_nControl = MEDIA_CONTROL.STOP;
                    cmd.m_nSpeed = 0;
                    break;
                case 1:
                    cmd.m_nControl = MEDIA_CONTROL.PLAY;
                    cmd.m_nSpeed = pReq->m_nSpeed;
                    break;
                case 2:
                    cmd.m_nControl = MEDIA_CONTROL.PAUSE;
                    cmd.m_nSpeed = pReq->m_nSpeed;
                    break;
                case 3:
                    cmd.m_nControl = MEDIA_CONTROL.SEEK;
                    cmd.m_nSpeed = pReq->m_nSpeed;
                    break;
                case 4:
                    cmd.m_nControl = MEDIA_CONTROL.STEP;
                    cmd.m_nSpeed = 1;
                    break;
                case 5:
                    cmd.m_nControl = MEDIA_CONTROL.STEP;
                    cmd.m_nSpeed = -1;
                    break;
                case 6:
                    break;
                case 7:
                    break;
                case 8:
                    cmd.m_nControl = MEDIA_CONTROL.EOS;
                    cmd.m_nSpeed = 0;
                    break;
            }

            // The time position is treated as a time_t value in UTC and is sent with every control
            // code, not only with SEEK.
            cmd.m_tStart = NVRUtil.ConvertTimeTToDateTime(pReq->m_nTimePos, DateTimeKind.Utc);

            RequestObj req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.MEDIA_PLAY_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);

        }

        /// <summary>
        /// XML form of Req_MediaControl, with the same return codes and the same command mapping.
        /// Attributes default to 0 when absent, except track_id, which defaults to -1.
        /// </summary>
        protected unsafe int Req_MediaControlXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            MediaCtrl cmd = new MediaCtrl();

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            uint nMediaId = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "mid", "0"));
            int nCmd = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "cmd", "0"));
            int nSpeed = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "speed", "0"));
            int nTimePos = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "time_pos", "0"));

            MediaReqData MedReqData = MediaCenter.GetInstance().GetMediaRequest(nMediaId);
            if (MedReqData == null)
                return 65535;

            Unit unitObj = ObjectCenter.GetInstance().GetObject(MedReqData.m_aOID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }

            Camera camera = (Camera)unitObj;
            cmd.m_nUID = camera.m_nUID;
            cmd.m_nParentUID = camera.m_nParentPID;

            cmd.m_nTrackID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "track_id", "-1"));

            cmd.m_lstMediaID.Add(nMediaId);

            // A cmd of 0, the default when the attribute is missing, gives -1 here. It matches no
            // case and leaves the MediaCtrl defaults in place.
            switch (nCmd - 1)
            {
                case 0:
                    cmd.m_nControl = MEDIA_CONTROL.STOP;
                    cmd.m_nSpeed = 0;
                    break;
                case 1:
                    cmd.m_nControl = MEDIA_CONTROL.PLAY;
                    cmd.m_nSpeed = nSpeed;
                    break;
                case 2:
                    cmd.m_nControl = MEDIA_CONTROL.PAUSE;
                    cmd.m_nSpeed = nSpeed;
                    break;
                case 3:
                    cmd.m_nControl = MEDIA_CONTROL.SEEK;
                    cmd.m_nSpeed = nSpeed;
                    break;
                case 4:
                    cmd.m_nControl = MEDIA_CONTROL.STEP;
                    cmd.m_nSpeed = 1;
                    break;
                case 5:
                    cmd.m_nControl = MEDIA_CONTROL.STEP;
                    cmd.m_nSpeed = -1;
                    break;
                case 6:
                    break;
                case 7:
                    break;
                case 8:
                    cmd.m_nControl = MEDIA_CONTROL.EOS;
                    cmd.m_nSpeed = 0;
                    break;
            }

            // time_pos was parsed as a signed 32-bit value, so text above int.MaxValue makes
            // Convert.ToInt32 throw OverflowException before this point.
            cmd.m_tStart = NVRUtil.ConvertTimeTToDateTime(nTimePos, DateTimeKind.Utc);

            RequestObj req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.MEDIA_PLAY_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);

        }
        /// <summary>
        /// Sets digital auto tracking on a Video unit. Both video_uid and use_dat must be
        /// non-empty; otherwise no lookup happens and the method returns -1 with no reply. It does
        /// the same for an unknown or non-Video unit.
        /// </summary>
        protected unsafe int Req_SetDigitalAutoTrackingXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            Unit unitObj = null;
            string strVideoUID = XMLHelper.GetAttribute(xmlData, "video_uid");
            string strCtrlData = XMLHelper.GetAttribute(xmlData, "use_dat");
            if (strVideoUID != "" && strCtrlData != "")
            {
                uint nUID = Convert.ToUInt32(strVideoUID);
                unitObj = ObjectCenter.GetInstance().GetObject(nUID);
                // The header's sub-command is overwritten with command_sub from the body before
                // forwarding.
                pHeader->m_nSubCommand = XMLHelper.ToByte(XMLHelper.GetAttribute(xmlData, "command_sub"));
            }

            if (unitObj == null || unitObj.GetType() != typeof(Video))
            {
                return -1;
            }
            Video video = (Video)unitObj;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_nCommand = REQ_TYPE.CAMERA_CH_SET_DIGITAL_AUTO_TRACKING;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(video);
            // use_dat is parsed as unsigned and then cast to int, so 4294967295 becomes -1 while 7
            // stays 7.
            req.m_nParam = (int)(Convert.ToUInt32(strCtrlData));

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Forwards an overlap track search for a time range. start and end default to 0 and are
        /// converted from time_t as UTC. No unit lookup is made, so this handler never answers
        /// locally.
        /// </summary>
        protected unsafe int Req_OverlapTrackSearchXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.OverlapTrack track;
            // Builds the helper directly, which is the same step GetElement performs.
            XMLHelper xmlhelper = new XMLHelper(packet.Buffer, HEADER_SIZE);
            XElement xmlData = xmlhelper.GetRootElement();

            int nStart = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "start", "0"));
            int nEnd = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "end", "0"));

            track = new CommonLib.Control.OverlapTrack();

            track.m_tStart = NVRUtil.ConvertTimeTToDateTime(nStart, DateTimeKind.Utc);
            track.m_tEnd = NVRUtil.ConvertTimeTToDateTime(nEnd, DateTimeKind.Utc);

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.SEARCH_OVERLAP_TRACK_GET_PARAM;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(track);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Binary record command for a camera given by a 10-byte OID. It returns -1 with no reply
        /// when the OID does not resolve to exactly a Camera.
        /// </summary>
        protected unsafe int Req_Record(cmd_header_tag* pHeader, vnp_record_tag* pReq)
        {
            RequestObj req;
            CommonLib.Control.Record recData;

            byte[] btOID = new byte[10];
            Marshal.Copy((IntPtr)pReq->m_aOID, btOID, 0, 10);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(btOID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }

            Camera camera = (Camera)unitObj;

            recData = new CommonLib.Control.Record();
            recData.m_nParentUID = camera.m_nParentPID;
            recData.m_nUID = camera.m_nUID;
            recData.m_nRecType = (RECORD_TYPE)pReq->m_nRecType;

            // m_isStartManual is copied only when the bit with value 8 is set in the record type.
            // A type of 9 copies it, a type of 6 leaves the Record's initial value.
            if ((pReq->m_nRecType & 8) != 0)
            {
                recData.m_isStartManual = pReq->m_isStartManual != 0;
            }

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.CAMERA_RECORD;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(recData);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Exports the configuration of a Device unit into a fixed export folder, sent as
        /// CONFIG_GET with the CONFIG_EXPORT unit type. It returns -1 with no reply for an unknown
        /// or non-Device UID.
        /// </summary>
        protected unsafe int Req_ConfigExportXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.CfgExport cfgExport;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            uint nUID = DataXmlHelper.XMLHelper.ToUInt32(DataXmlHelper.XMLHelper.GetAttribute(xmlData, "uid"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject(nUID);
            if (unitObj == null || unitObj.GetType() != typeof(Device))
            {
                return -1;
            }

            cfgExport = new CommonLib.Control.CfgExport();
            req = new RequestObj();
            cfgExport.m_nParentUID = unitObj.m_nParentPID;
            cfgExport.m_nUID = unitObj.m_nUID;

            string strCurDir = MSLib.MSInfo.MSInfoManager.Path;
            // The folder path is joined to MSInfoManager.Path with no separator in between, so
            // that path needs its trailing backslash. The folder is created on demand.
            string strExportFile = Utility.NiwFormat("{0}{1}", strCurDir, "Config\\Export\\");

            if (!Directory.Exists(strExportFile))
            {
                Directory.CreateDirectory(strExportFile);
            }

            string strExportFileName = XMLHelper.GetAttribute(xmlData, "file_name");

            // m_strFileName2 keeps the name exactly as the client sent it. m_strFileName is
            // rebuilt as the export folder followed by whatever NVRUtil.ExtractFileName returns
            // for that name.
            cfgExport.m_strFileName = strExportFileName;
            cfgExport.m_strFileName2 = strExportFileName;

            cfgExport.m_strFileName = Utility.NiwFormat("{0}{1}", strExportFile,
                CommonLib.Control.NVRUtil.ExtractFileName(cfgExport.m_strFileName));
            cfgExport.m_nUnitType = CommonLib.UNIT_TYPE.CONFIG_EXPORT;

            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_nCommand = REQ_TYPE.CONFIG_GET;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cfgExport);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Binary alarm output command. The unit is found by its 10-byte OID and must be exactly an
        /// AlarmOut.
        /// </summary>
        protected unsafe int Req_AlarmOut(cmd_header_tag* pHeader, vnp_alarm_out_tag* pReq)
        {
            RequestObj req;

            byte[] btOID = new byte[10];
            Marshal.Copy((IntPtr)pReq->m_aOID, btOID, 0, 10);

            // The status from the packet is then written onto the AlarmOut object held by
            // ObjectCenter itself, and that same object is the request data. Other readers of the
            // unit see the new status before the request is processed.
            Unit unitObj = ObjectCenter.GetInstance().GetObject(btOID);
            if (unitObj == null || unitObj.GetType() != typeof(AlarmOut))
            {
                return -1;
            }

            ((AlarmOut)unitObj).m_nEventStatus = pReq->m_nEventStatus;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.CAMERA_ALARM_OUT;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(unitObj);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_AlarmOut. It finds the unit by uid instead of OID, and event_status is
        /// read with no default.
        /// </summary>
        protected unsafe int Req_AlarmOutXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            uint nUID = DataXmlHelper.XMLHelper.ToUInt32(DataXmlHelper.XMLHelper.GetAttribute(xmlData, "uid"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject(nUID);
            if (unitObj == null || unitObj.GetType() != typeof(AlarmOut))
            {
                return -1;
            }

            ((AlarmOut)unitObj).m_nEventStatus = Convert.ToInt32(DataXmlHelper.XMLHelper.GetAttribute(xmlData, "event_status"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.CAMERA_ALARM_OUT;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(unitObj);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Refreshes m_tHeartbeat on every XML heartbeat and forwards HEART_BEAT with no data
        /// items.
        /// </summary>
        protected unsafe int Req_HeartBeatXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;

            XMLHelper hlpHB = null;
            XElement xmlData = GetElement(packet, ref hlpHB);
            m_tHeartbeat = NetServerLib.BaseSession.GetTickCount();

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.HEART_BEAT;
            req.m_nSeqID = pHeader->m_nSeqID;

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Binary IV rule request for a camera given by OID. The client's command value is cast to
        /// UInt32.
        /// </summary>
        protected unsafe int Req_IVRuleInfo(cmd_header_tag* pHeader, vnp_iv_rule_info_tag* pReq)
        {
            RequestObj req;
            CommonLib.Control.IVRuleInfo ivReq;

            byte[] btOID = new byte[10];
            Marshal.Copy((IntPtr)pReq->m_aOID, btOID, 0, 10);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(btOID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }

            ivReq = new CommonLib.Control.IVRuleInfo();
            ivReq.m_nUID = unitObj.m_nUID;
            ivReq.m_nParentUID = unitObj.m_nParentPID;
            ivReq.m_nCommand = (UInt32)(pReq->m_nCommand);

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IV_RULE;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ivReq);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_IVRuleInfo: the camera comes from uid and the command from iv_command.
        /// </summary>
        protected unsafe int Req_IVRuleInfoXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.IVRuleInfo ivReq;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            uint nUID = DataXmlHelper.XMLHelper.ToUInt32(DataXmlHelper.XMLHelper.GetAttribute(xmlData, "uid"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject(nUID);
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }

            ivReq = new CommonLib.Control.IVRuleInfo();
            ivReq.m_nUID = unitObj.m_nUID;
            ivReq.m_nParentUID = unitObj.m_nParentPID;
            ivReq.m_nCommand = DataXmlHelper.XMLHelper.ToUInt32(DataXmlHelper.XMLHelper.GetAttribute(xmlData, "iv_command"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IV_RULE;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ivReq);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Requests external control info for a camera by UID. The command carries the camera's
        /// OID, its parent PID and the UID as sent.
        /// </summary>
        protected unsafe int Req_GetExternalControlInfo(cmd_header_tag* pHeader, vnp_target_object* pReq)
        {
            RequestObj req;
            ExternalControlList cmd = new ExternalControlList();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(((Camera)unitObj).m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nParentPID = unitObj.m_nParentPID;
            cmd.m_nUID = (uint)pReq->m_nUID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.GET_EXTERNAL_CONTROL_INFO;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Binary external control of one output on a camera. Type and status are cast straight to
        /// their enums, index is copied, and the name is read from the fixed character field.
        /// </summary>
        protected unsafe int Req_ExternalControl(cmd_header_tag* pHeader, VNP_EXTERNAL_CONTROL_UNIT* pReq)
        {
            RequestObj req;

            ExternalControlUnit cmd = new ExternalControlUnit();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(((Camera)unitObj).m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = (uint)pReq->m_nUID;
            cmd.m_nType = (EXTERNAL_CONTROL_TYPE)(pReq->m_nType);
            cmd.m_nStatus = (EXTERNAL_AUX_STATUS)(pReq->m_nStatus);
            cmd.m_nIndex = pReq->m_nIndex;
            NVRUtil.ConvertCharToString(pReq->m_szName, ref cmd.m_strName);
            cmd.m_nParentPID = unitObj.m_nParentPID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.EXTERNAL_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_ExternalControl. All five attributes are parsed before the camera
        /// lookup, so a non-numeric value makes Convert.ToInt32 throw before any check runs.
        /// </summary>
        protected unsafe int Req_ExternalControlXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;

            ExternalControlUnit cmd = new ExternalControlUnit();

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            int type = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "type"));
            int status = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "status"));
            int index = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "index"));
            string strName = XMLHelper.GetAttribute(xmlData, "name");

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(uid));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = (uint)uid;
            cmd.m_nType = (EXTERNAL_CONTROL_TYPE)(type);
            cmd.m_nStatus = (EXTERNAL_AUX_STATUS)(status);
            // index is cast to ushort with no range check, so 70000 becomes 4464.
            cmd.m_nIndex = (ushort)index;
            cmd.m_strName = strName;
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.EXTERNAL_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }


        /// <summary>
        /// Gets the current PTZ position of a camera by UID. It returns -1 with no reply when the
        /// UID is unknown or not exactly a Camera.
        /// </summary>
        protected unsafe int Req_PtzGetPos(cmd_header_tag* pHeader, VNP_PTZ_POS* pReq)
        {
            RequestObj req;
            CommonLib.Control.PtzPos ptzReq = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = ptzReq.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            // The UID sent on is the camera's own, cast to int.
            ptzReq.m_nUID = (int)camera.m_nUID;
            ptzReq.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ptzReq);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_PtzGetPos, with the camera taken from the uid attribute.
        /// </summary>
        protected unsafe int Req_PtzGetPosXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.PtzPos ptzReq;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));

            ptzReq = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(uid));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = ptzReq.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            ptzReq.m_nUID = (int)camera.m_nUID;
            ptzReq.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ptzReq);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Sets the PTZ position. Unlike the get, the UID is taken from the packet, and pan, tilt
        /// and zoom pass through unchanged.
        /// </summary>
        protected unsafe int Req_PtzSetPos(cmd_header_tag* pHeader, VNP_PTZ_POS* pReq)
        {
            RequestObj req;
            CommonLib.Control.PtzPos ptzReq = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = ptzReq.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            ptzReq.m_nUID = pReq->m_nUID;
            ptzReq.m_nPan = pReq->m_nPan;
            ptzReq.m_nTilt = pReq->m_nTilt;
            ptzReq.m_nZoom = pReq->m_nZoom;
            ptzReq.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ptzReq);

            return StrgClientMan.GetInstance().Request(req);
        }
        /// <summary>
        /// XML set. Fields are parsed into the PtzPos first, and the parsed uid then drives the
        /// camera lookup.
        /// </summary>
        protected unsafe int Req_PtzSetPosXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.PtzPos ptzReq;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            ptzReq = new CommonLib.Control.PtzPos();
            ptzReq.m_nUID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            ptzReq.m_nPan = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "pan"));
            ptzReq.m_nTilt = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "tilt"));
            ptzReq.m_nZoom = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "zoom"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(ptzReq.m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = ptzReq.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            ptzReq.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(ptzReq);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Gets position and speed, with the same lookup and fields as Req_PtzGetPos but a
        /// different command.
        /// </summary>
        protected unsafe int Req_PtzGetPosSpeed(cmd_header_tag* pHeader, VNP_PTZ_POS* pReq)
        {
            RequestObj req;
            CommonLib.Control.PtzPos cmd = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = (int)camera.m_nUID;
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SPEED_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_PtzGetPosSpeed.
        /// </summary>
        protected unsafe int Req_PtzGetPosSpeedXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.PtzPos cmd;
            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);
            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));

            cmd = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(uid));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = (int)camera.m_nUID;
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SPEED_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Adds speed to the set-position fields and forwards PTZ_POSITION_SPEED_SET.
        /// </summary>
        protected unsafe int Req_PtzSetPosSpeed(cmd_header_tag* pHeader, VNP_PTZ_POS* pReq)
        {
            RequestObj req;
            CommonLib.Control.PtzPos cmd = new CommonLib.Control.PtzPos();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(pReq->m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = pReq->m_nUID;
            cmd.m_nPan = pReq->m_nPan;
            cmd.m_nTilt = pReq->m_nTilt;
            cmd.m_nZoom = pReq->m_nZoom;
            cmd.m_nSpeed = pReq->m_nSpeed;
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SPEED_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// XML form of Req_PtzSetPosSpeed: five integer attributes are parsed before the lookup.
        /// </summary>
        protected unsafe int Req_PtzSetPosSpeedXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.PtzPos cmd;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);
            cmd = new CommonLib.Control.PtzPos();
            cmd.m_nUID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            cmd.m_nPan = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "pan"));
            cmd.m_nTilt = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "tilt"));
            cmd.m_nZoom = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "zoom"));
            cmd.m_nSpeed = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "speed"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(cmd.m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_SPEED_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Normalized PTZ get, the same flow as Req_PtzGetPosXML with a PtzPosNormalize payload.
        /// </summary>
        protected unsafe int Req_PtzGetPosNormalizeXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            PtzPosNormalize cmd;
            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);
            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));

            cmd = new PtzPosNormalize();

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(uid));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nUID = (int)camera.m_nUID;
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_NORMALIZE_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }
        /// <summary>
        /// Normalized set. Pan, tilt and zoom are parsed as double using the current culture's
        /// number format and narrowed to float, while speed stays an integer.
        /// </summary>
        protected unsafe int Req_PtzSetPosNormalizeXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            PtzPosNormalize cmd;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            cmd = new PtzPosNormalize();
            cmd.m_nUID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            cmd.m_nPan = (float)Convert.ToDouble(XMLHelper.GetAttribute(xmlData, "pan"));
            cmd.m_nTilt = (float)Convert.ToDouble(XMLHelper.GetAttribute(xmlData, "tilt"));
            cmd.m_nZoom = (float)Convert.ToDouble(XMLHelper.GetAttribute(xmlData, "zoom"));
            cmd.m_nSpeed = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "speed"));

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)(cmd.m_nUID));
            if (unitObj == null || unitObj.GetType() != typeof(Camera))
            {
                return -1;
            }
            Camera camera = (Camera)unitObj;
            byte[] btOID = cmd.m_aOID;
            Buffer.BlockCopy(camera.m_byteOID, 0, btOID, 0, btOID.Length);
            cmd.m_nParentPID = camera.m_nParentPID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.PTZ_POSITION_NORMALIZE_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Forwards a day/night get. No unit lookup is done, so an unknown uid still goes to
        /// StrgClientMan, and mode is read here as well.
        /// </summary>
        protected unsafe int Req_DayNightGetXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            DayNight cmd;
            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            cmd = new DayNight();

            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            int nMode = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "mode"));

            // A negative uid wraps here to a large unsigned value, so -1 becomes 4294967295.
            cmd.m_nUID = (uint)uid;
            cmd.m_nMode = (DAY_NIGHT_MODE)nMode;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.WDR_DAY_NIGHT_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }
        /// <summary>
        /// Day/night set, built the same way as the get with a different command.
        /// </summary>
        protected unsafe int Req_DayNightSetXML(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            DayNight cmd;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            cmd = new DayNight();
            int uid = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid"));
            int nMode = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "mode"));

            cmd.m_nUID = (uint)uid;
            cmd.m_nMode = (DAY_NIGHT_MODE)nMode;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.WDR_DAY_NIGHT_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Forwards SNMP_GET with a new SnmpInfo, and no unit lookup is made.
        /// </summary>
        protected unsafe int Req_GetSnmp(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            SnmpInfo cmd;

            XMLHelper hlpSnmp = null;
            XElement xmlData = GetElement(packet, ref hlpSnmp);

            cmd = new SnmpInfo();

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.SNMP_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(cmd);

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Reads PanoramaPath from a fixed key under HKEY_LOCAL_MACHINE. A missing value yields the
        /// text No Value and true. A missing key makes Registry.GetValue return null, so ToString
        /// throws; the exception is logged, and false is returned with strValue left empty.
        /// </summary>
        protected bool GetPanoramaPath(ref string strValue)
        {
            strValue = "";
            string KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\VSS\IV";
            try
            {
                strValue = Microsoft.Win32.Registry.GetValue(KeyPath, "PanoramaPath", "No Value").ToString();
            }
            catch (Exception ex)
            {
                CommonLib.Control.NVRUtil.OutputDebugString(2, this, "GetPanoramaPath Fail!" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same registry lookup for the PTZ Path value, with the same results for a missing value
        /// or key.
        /// </summary>
        protected bool GetPtzImagePath(ref string strValue)
        {
            strValue = "";
            string KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\VSS\IV";
            try
            {
                strValue = Microsoft.Win32.Registry.GetValue(KeyPath, "PTZ Path", "No Value").ToString();
            }
            catch (Exception ex)
            {
                CommonLib.Control.NVRUtil.OutputDebugString(2, this, "GetPtzImagePath Fail!" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the size of the panorama bitmap with the largest numeric key in strPath and puts
        /// its name in strImage. It returns 0 when the folder is missing, nothing matches or an
        /// exception occurs before a pick. It also keeps at most 30 matching bitmaps and deletes
        /// the rest.
        /// </summary>
        protected long GetPanoramaImageName(ref string strPath, ref string strImage)
        {
            DirectoryInfo dir = new DirectoryInfo(strPath);
            long nImageSize = 0;

            try
            {
                if (dir.Exists == false)
                {
                    NVRUtil.OutputDebugString(1, this, "Directory is not Exist!");
                    return 0;
                }

                // The three working arrays hold one entry for each bitmap in the folder.
                FileInfo[] fi = dir.GetFiles("*.bmp");
                FileInfo[] arrFile = new FileInfo[fi.Length];
                string[] arrName = new string[fi.Length];
                long[] arrKey = new long[fi.Length];

                int nImageCount = 0;

                int i = 0;
                int j = 0;
                int k = 0;

                // Matches a 14-digit number not starting with 0, an underscore, one digit and a
                // bmp ending. IsMatch is not anchored, so the pattern may match anywhere in the
                // name.
                Regex re = new Regex(@"[1-9][0-9]{13}_[0-9].bmp");

                // OID 형식에 맞는 Image File Name들만 arrName에 담는다.                
                foreach (FileInfo finfo in fi)
                {
                    if (re.IsMatch(finfo.Name))
                    {
                        arrName[nImageCount] = finfo.Name;
                        arrFile[nImageCount] = finfo;
                        // The first 14 characters become the key, and the file with the largest
                        // key is the one returned.
                        arrKey[nImageCount] = Convert.ToInt64(finfo.Name.Substring(0, 14));
                        nImageCount++;
                    }
                }

                // arrKey[]의 가장 큰 숫자를 추출
                long max = 0;
                int iMax = 0;

                // This is a linear scan for the largest key. iMax stays 0 when no file matched,
                // and the count check below then skips the selection.
                for (k = 0; k < nImageCount; k++)
                {
                    long tempValue = arrKey[k];
                    if (tempValue != 0 && tempValue > max)
                    {
                        max = tempValue;
                        iMax = k;
                    }
                }

                // When no file matched, strImage keeps the value the caller passed in and the size
                // stays 0.
                if (nImageCount > 0)
                {
                    strImage = arrName[iMax];
                    nImageSize = arrFile[iMax].Length;
                    NVRUtil.OutputDebugString("GetPanoramaImage Name " + arrName[iMax]);
                }

                // With 35 matching files, the 30 with the largest keys are kept and the 5 smallest
                // are deleted. With 30 or fewer, nothing is deleted.
                int nMaxStored = 30;
                if (nImageCount > nMaxStored)
                {
                    // Sorting
                    for (i = 0; i < nImageCount; i++)
                    {
                        // Selection sort into descending key order. arrKey and arrFile are swapped
                        // together so each file stays with its key; arrName is not reordered and
                        // is not read after this point.
                        int iLargest = i;
                        for (j = i + 1; j < nImageCount; j++)
                        {
                            if (arrKey[j] > arrKey[iLargest])
                            {
                                iLargest = j;
                            }
                        }

                        long temp = arrKey[i];
                        arrKey[i] = arrKey[iLargest];
                        arrKey[iLargest] = temp;

                        FileInfo fileInfo = arrFile[i];
                        arrFile[i] = arrFile[iLargest];
                        arrFile[iLargest] = fileInfo;
                    }

                    // Deletion starts at index 30, just past the 30 largest keys. A failed delete
                    // is caught below and ends the remaining deletions, but the size already
                    // chosen is still returned.
                    for (i = nMaxStored; i < nImageCount; i++)
                    {
                        arrFile[i].Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(2, this, "GetPanoramaImageName() Fail!" + ex.Message);
            }

            return nImageSize;
        }

        /// <summary>
        /// Finds the image for one PTZ preset in the subfolder named after pReq-&gt;m_nPTZImageID.
        /// It returns the first matching jpg's size and sets its name, or returns 0 when the folder
        /// is missing, nothing matches or an exception occurs.
        /// </summary>
        protected unsafe long GetPtzImageName(ref string strPath, ref string strImage, vnp_ptz_image_req_tag* pReq)
        {
            string strPTZImageID = Utility.NiwFormat("{0}", pReq->m_nPTZImageID);

            // strPath is joined to the formatted ID with a backslash.
            DirectoryInfo dir = new DirectoryInfo(strPath + @"\" + strPTZImageID);
            long nImageSize = 0;

            try
            {
                if (dir.Exists == false)
                {
                    NVRUtil.OutputDebugString(1, this, "Directory is not Exist!");
                    return 0;
                }

                FileInfo[] fi = dir.GetFiles("*.jpg");

                Regex re = new Regex(@"_[0-9][0-9]_[0-9]{6}.jpg");

                foreach (FileInfo finfo in fi)
                {
                    // The pattern is tested on the name from index 12 onward, and the two
                    // characters at indexes 13 and 14 must equal the preset ID padded to two
                    // digits. For preset 7, the tail must be _07_ followed by six digits and the
                    // jpg ending. A name shorter than 12 characters makes Substring throw, which
                    // ends the search in the catch.
                    if (re.IsMatch(finfo.Name.Substring(12)))
                    {
                        if (finfo.Name.Substring(13, 2) == Utility.NiwFormat("{0:d2}", pReq->m_nPresetID))
                        {
                            strImage = finfo.Name;
                            nImageSize = finfo.Length;
                            // Stops at the first match in the order GetFiles returned.
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(2, this, "GetPtzImageName() Fail!" + ex.Message);
            }

            return nImageSize;
        }

        /// <summary>
        /// Builds a forensic search from the XML body: time range and track, then detection areas
        /// and virtual rules, each with its points. The unit check runs only after the whole body
        /// is parsed. An unknown or non-Camera UID is answered locally through
        /// Res_ForensicSearchXML with the matching result code instead of being forwarded.
        /// </summary>
        protected unsafe int Req_ForensicSearch(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ForensicSearch fSearch;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            fSearch = new CommonLib.Control.ForensicSearch();
            fSearch.m_nDetectionAreaType = (IV_RULE_DETECTION_AREA_TYPE)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "detection_area_type", "0"));

            fSearch.m_nUID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "uid", "0"));
            fSearch.m_nTrackID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "track_id", "0"));
            // time_start and time_end stay raw unsigned values here and are not converted to
            // DateTime.
            fSearch.m_tStart = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "time_start", "0"));
            fSearch.m_tEnd = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "time_end", "0"));

            // Detection Area
            IEnumerable<XElement> elementDetectionArea = xmlData.Elements("DETECTION_AREA");
            foreach (XElement no in elementDetectionArea)
            {
                CommonLib.Control.DetectionArea detectionArea = new CommonLib.Control.DetectionArea();

                // Any non-zero enable value turns the area on.
                detectionArea.m_bEnable = Convert.ToInt32(XMLHelper.GetAttribute(no, "enable", "0")) != 0;

                // Point
                IEnumerable<XElement> elementPoint = no.Elements("POINT");
                foreach (XElement noPoint in elementPoint)
                {
                    double x = Convert.ToDouble(XMLHelper.GetAttribute(noPoint, "x", "0"));
                    double y = Convert.ToDouble(XMLHelper.GetAttribute(noPoint, "y", "0"));

                    // Coordinates are parsed as double and then narrowed to float.
                    detectionArea.m_lstPoint.Add(new CommonLib.Control.PointF((float)x, (float)y));
                }

                fSearch.m_lstDetectionArea.Add(detectionArea);
            }

            // Virtual Rule
            IEnumerable<XElement> elementVirtualRule = xmlData.Elements("VIRTUAL_RULE");
            // Rules are added in document order, each with its points in document order.
            foreach (XElement no in elementVirtualRule)
            {
                CommonLib.Control.VirtualRule virtualRule = new CommonLib.Control.VirtualRule();

                virtualRule.m_nRuleID = Convert.ToUInt32(XMLHelper.GetAttribute(no, "rule_id", "0"));
                virtualRule.m_nIvRuleType = (IV_RULE_TYPE)Convert.ToInt32(XMLHelper.GetAttribute(no, "iv_rule_type", "0"));
                virtualRule.m_nIvRuleDetectType = (IV_RULE_DETECT_TYPE)Convert.ToInt32(XMLHelper.GetAttribute(no, "iv_rule_detection_type", "0"));
                virtualRule.m_bEnable = Convert.ToInt32(XMLHelper.GetAttribute(no, "enable", "0")) != 0;

                // Point
                IEnumerable<XElement> elementPoint = no.Elements("POINT");
                foreach (XElement noPoint in elementPoint)
                {
                    double x = Convert.ToDouble(XMLHelper.GetAttribute(noPoint, "x", "0"));
                    double y = Convert.ToDouble(XMLHelper.GetAttribute(noPoint, "y", "0"));

                    virtualRule.m_lstPoint.Add(new CommonLib.Control.PointF((float)x, (float)y));
                }

                fSearch.m_lstVirtualRule.Add(virtualRule);
            }

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.FORENSIC_SEARCH_START;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(fSearch);

            // A uid of 0, the default when the attribute is absent, also reaches this lookup.
            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)fSearch.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ForensicSearchXML Unit Obj Error! UID[{0}]", fSearch.m_nUID));
                return this.Res_ForensicSearchXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ForensicSearchXML Unit Obj Error! UID[{0}]", fSearch.m_nUID));
                return this.Res_ForensicSearchXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Image enhancement options query for one camera. Like the other camera handlers below it,
        /// it builds the full request first. It then answers locally with VTAM_UNIT_IS_NULL for an
        /// unknown UID or MEDIA_OPEN_NOT_CAMERA_ERROR for a non-Camera unit, and forwards only
        /// otherwise.
        /// </summary>
        protected unsafe int Req_ImageEnhancementOptions(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ImageEnhancementOptions iEnhancementOption;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            iEnhancementOption = new CommonLib.Control.ImageEnhancementOptions();

            iEnhancementOption.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            // A missing attribute falls back to CAMERA_SETTING_ACTION.NONE.
            iEnhancementOption.m_nDISEnableAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "dis_enable_action", CAMERA_SETTING_ACTION.NONE));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_ENHANCEMENT_OPTION_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iEnhancementOption);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iEnhancementOption.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementOptionsXML Unit Obj Error! UID[{0}]", iEnhancementOption.m_nUID));
                return this.Res_ImageEnhancementOptionsXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementOptionsXML Unit Obj Error! UID[{0}]", iEnhancementOption.m_nUID));
                return this.Res_ImageEnhancementOptionsXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Image enhancement get. parameter selects what to read and defaults to
        /// IMAGE_ENHANCEMENT_PARAM.NONE; any non-zero dis_enable counts as enabled.
        /// </summary>
        protected unsafe int Req_ImageEnhancementGet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ImageEnhancement iEnhancement;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            iEnhancement = new CommonLib.Control.ImageEnhancement();

            iEnhancement.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            iEnhancement.m_nParameter = (IMAGE_ENHANCEMENT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", IMAGE_ENHANCEMENT_PARAM.NONE));
            iEnhancement.m_bDISEnable = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "dis_enable", "0")) != 0;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_ENHANCEMENT_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iEnhancement);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iEnhancement.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementGetXML Unit Obj Error! UID[{0}]", iEnhancement.m_nUID));
                return this.Res_ImageEnhancementGetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementGetXML Unit Obj Error! UID[{0}]", iEnhancement.m_nUID));
                return this.Res_ImageEnhancementGetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Set counterpart of Req_ImageEnhancementGet. The fields are the same and only the command
        /// differs.
        /// </summary>
        protected unsafe int Req_ImageEnhancementSet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ImageEnhancement iEnhancement;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            iEnhancement = new CommonLib.Control.ImageEnhancement();

            iEnhancement.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            iEnhancement.m_nParameter = (IMAGE_ENHANCEMENT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", IMAGE_ENHANCEMENT_PARAM.NONE));
            iEnhancement.m_bDISEnable = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "dis_enable", "0")) != 0;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_ENHANCEMENT_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iEnhancement);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iEnhancement.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementSetXML Unit Obj Error! UID[{0}]", iEnhancement.m_nUID));
                return this.Res_ImageEnhancementSetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageEnhancementSetXML Unit Obj Error! UID[{0}]", iEnhancement.m_nUID));
                return this.Res_ImageEnhancementSetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Camera image option query. Each action and range falls back to its enum's NONE, and both
        /// PIRIS limits fall back to 0.
        /// </summary>
        protected unsafe int Req_ImageCameraOptions(cmd_header_tag* pHeader, RecvPacket packet)
        {
            CommonLib.Control.ImageCameraOptions iCamera;
            RequestObj req;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            iCamera = new CommonLib.Control.ImageCameraOptions();

            iCamera.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            iCamera.m_nCompensationModeAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "compensation_mode_action", CAMERA_SETTING_ACTION.NONE));
            iCamera.m_nWDRLevelAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "wdr_level_action", CAMERA_SETTING_ACTION.NONE));
            iCamera.m_nPIRISPositionAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "piris_position_action", CAMERA_SETTING_ACTION.NONE));
            iCamera.m_nDayNightModeAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "daynight_mode_action", CAMERA_SETTING_ACTION.NONE));
            iCamera.m_nCompensationModeRange = (IMAGE_CAMERA_COMPENSATION_MODE)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "compensation_mode_range", IMAGE_CAMERA_COMPENSATION_MODE.NONE));
            iCamera.m_nPIRISPositionMax = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "piris_position_max", "0"));
            iCamera.m_nPIRISPositionMin = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "piris_position_min", "0"));
            iCamera.m_nDayNightModeRange = (IMAGE_CAMERA_DAYNIGHT_MODE)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "daynight_mode_range", IMAGE_CAMERA_DAYNIGHT_MODE.NONE));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_CAMERA_OPTION_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iCamera);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iCamera.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraOptionsXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraOptionsXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraOptionsXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraOptionsXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Reads three child elements for backlight, exposure and day/night and fills the matching
        /// parts of ImageCamera from their attributes.
        /// </summary>
        protected unsafe int Req_ImageCameraGet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            CommonLib.Control.ImageCamera iCamera;
            RequestObj req;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            XElement element_backLight = xmlData.Element("IMAGE_CAMERA_BACKLIGHT");
            XElement element_exposure = xmlData.Element("IMAGE_CAMERA_EXPOSURE");
            XElement element_dayNight = xmlData.Element("IMAGE_CAMERA_DAYNIGHT");

            iCamera = new CommonLib.Control.ImageCamera();

            // Only camera_uid comes from the root; every other field comes from one of the three
            // children.
            iCamera.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            iCamera.m_ImageCameraBacklight.m_nParameter = (IMAGE_CAMERA_BACKLIGHT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "parameter", IMAGE_CAMERA_BACKLIGHT_PARAM.NONE));
            iCamera.m_ImageCameraBacklight.m_nCompensationMode = (IMAGE_CAMERA_COMPENSATION_MODE)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "compensation_mode", IMAGE_CAMERA_COMPENSATION_MODE.NONE));
            iCamera.m_ImageCameraBacklight.m_nWDRLevel = (IMAGE_SETTING_LEVEL)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "wdr_level", IMAGE_SETTING_LEVEL.NONE));
            iCamera.m_ImageCameraExposure.m_nParameter = (IMAGE_CAMERA_EXPOSURE_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_exposure, "parameter", IMAGE_CAMERA_EXPOSURE_PARAM.NONE));
            iCamera.m_ImageCameraExposure.m_nPIRISMode = (IMAGE_CAMERA_PIRISMODE)Convert.ToInt32(XMLHelper.GetAttribute(element_exposure, "piris_mode", IMAGE_CAMERA_PIRISMODE.NONE));
            iCamera.m_ImageCameraExposure.m_nPIRISPosition = Convert.ToUInt32(XMLHelper.GetAttribute(element_exposure, "piris_position", "0"));
            iCamera.m_ImageCameraDayNight.m_nParameter = (IMAGE_CAMERA_DAYNIGHT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_dayNight, "parameter", IMAGE_CAMERA_DAYNIGHT_PARAM.NONE));
            iCamera.m_ImageCameraDayNight.m_nDayNightMode = (IMAGE_CAMERA_DAYNIGHT_MODE)Convert.ToInt32(XMLHelper.GetAttribute(element_dayNight, "daynight_mode", IMAGE_CAMERA_DAYNIGHT_MODE.NONE));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_CAMERA_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iCamera);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iCamera.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraGetXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraGetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraGetXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraGetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Set counterpart of Req_ImageCameraGet, with identical parsing and its own reply method
        /// on failure.
        /// </summary>
        protected unsafe int Req_ImageCameraSet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            CommonLib.Control.ImageCamera iCamera;
            RequestObj req;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            XElement element_backLight = xmlData.Element("IMAGE_CAMERA_BACKLIGHT");
            XElement element_exposure = xmlData.Element("IMAGE_CAMERA_EXPOSURE");
            XElement element_dayNight = xmlData.Element("IMAGE_CAMERA_DAYNIGHT");

            iCamera = new CommonLib.Control.ImageCamera();

            iCamera.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            iCamera.m_ImageCameraBacklight.m_nParameter = (IMAGE_CAMERA_BACKLIGHT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "parameter", IMAGE_CAMERA_BACKLIGHT_PARAM.NONE));
            iCamera.m_ImageCameraBacklight.m_nCompensationMode = (IMAGE_CAMERA_COMPENSATION_MODE)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "compensation_mode", IMAGE_CAMERA_COMPENSATION_MODE.NONE));
            iCamera.m_ImageCameraBacklight.m_nWDRLevel = (IMAGE_SETTING_LEVEL)Convert.ToInt32(XMLHelper.GetAttribute(element_backLight, "wdr_level", IMAGE_SETTING_LEVEL.NONE));
            iCamera.m_ImageCameraExposure.m_nParameter = (IMAGE_CAMERA_EXPOSURE_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_exposure, "parameter", IMAGE_CAMERA_EXPOSURE_PARAM.NONE));
            iCamera.m_ImageCameraExposure.m_nPIRISMode = (IMAGE_CAMERA_PIRISMODE)Convert.ToInt32(XMLHelper.GetAttribute(element_exposure, "piris_mode", IMAGE_CAMERA_PIRISMODE.NONE));
            iCamera.m_ImageCameraExposure.m_nPIRISPosition = Convert.ToUInt32(XMLHelper.GetAttribute(element_exposure, "piris_position", "0"));
            iCamera.m_ImageCameraDayNight.m_nParameter = (IMAGE_CAMERA_DAYNIGHT_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(element_dayNight, "parameter", IMAGE_CAMERA_DAYNIGHT_PARAM.NONE));
            iCamera.m_ImageCameraDayNight.m_nDayNightMode = (IMAGE_CAMERA_DAYNIGHT_MODE)Convert.ToInt32(XMLHelper.GetAttribute(element_dayNight, "daynight_mode", IMAGE_CAMERA_DAYNIGHT_MODE.NONE));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_CAMERA_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(iCamera);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(iCamera.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraSetXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraSetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageCameraSetXML Unit Obj Error! UID[{0}]", iCamera.m_nUID));
                return this.Res_ImageCameraSetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Auto tracking option query. The target lock coordinate action and the enable action
        /// default to NONE.
        /// </summary>
        protected unsafe int Req_AutotrackingOptions(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.AutotrackingOptions autoTracking;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            autoTracking = new CommonLib.Control.AutotrackingOptions();

            autoTracking.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            autoTracking.m_nTargetLockCoodinateAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "target_lock_coodinate_action", CAMERA_SETTING_ACTION.NONE));
            autoTracking.m_nEnableAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "enable_action", CAMERA_SETTING_ACTION.NONE));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.AUTOTRACKING_OPTIONS_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(autoTracking);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(autoTracking.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingOptionsXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingOptionsXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingOptionsXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingOptionsXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Auto tracking control: a parameter plus a target lock point whose x and y default to 0.
        /// </summary>
        protected unsafe int Req_AutotrackingControl(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.AutotrackingControl autoTrackingControl;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            autoTrackingControl = new CommonLib.Control.AutotrackingControl();

            autoTrackingControl.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            autoTrackingControl.m_nParameter = (AUTOTRACKING_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", AUTOTRACKING_PARAM.NONE));
            autoTrackingControl.m_nTargetLockCoordinateX = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "target_lock_coodinate_x", "0"));
            autoTrackingControl.m_nTargetLockCoordinateY = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "target_lock_coodinate_y", "0"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.AUTOTRACKING_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(autoTrackingControl);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(autoTrackingControl.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingControlXML Unit Obj Error! UID[{0}]", autoTrackingControl.m_nUID));
                return this.Res_AutotrackingControlXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingControlXML Unit Obj Error! UID[{0}]", autoTrackingControl.m_nUID));
                return this.Res_AutotrackingControlXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Auto tracking get. enable counts as true for any non-zero value.
        /// </summary>
        protected unsafe int Req_AutotrackingGet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.Autotracking autoTracking;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            autoTracking = new CommonLib.Control.Autotracking();

            autoTracking.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            autoTracking.m_nParameter = (AUTOTRACKING_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", AUTOTRACKING_PARAM.NONE));
            autoTracking.m_bEnable = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "enable", "0")) != 0;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.AUTOTRACKING_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(autoTracking);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(autoTracking.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingGetXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingGetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingGetXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingGetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Set counterpart of Req_AutotrackingGet, with the same fields.
        /// </summary>
        protected unsafe int Req_AutotrackingSet(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.Autotracking autoTracking;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            autoTracking = new CommonLib.Control.Autotracking();

            autoTracking.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            autoTracking.m_nParameter = (AUTOTRACKING_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", AUTOTRACKING_PARAM.NONE));
            autoTracking.m_bEnable = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "enable", "0")) != 0;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.AUTOTRACKING_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(autoTracking);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(autoTracking.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingSetXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingSetXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_AutotrackingSetXML Unit Obj Error! UID[{0}]", autoTracking.m_nUID));
                return this.Res_AutotrackingSetXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Image focus option query. The zoom and focus actions default to the string 0 rather than
        /// an enum NONE. Each ZOOM_CONTROL_LEVEL and FOCUS_CONTROL_LEVEL child adds one level, in
        /// document order.
        /// </summary>
        protected unsafe int Req_ImageFocusOptions(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ImageFocusOptions imageFocus;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);
            IEnumerable<XElement> element_zoom = xmlData.Elements("ZOOM_CONTROL_LEVEL");
            IEnumerable<XElement> element_focus = xmlData.Elements("FOCUS_CONTROL_LEVEL");
            imageFocus = new CommonLib.Control.ImageFocusOptions();

            imageFocus.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            imageFocus.m_nZoomAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "zoom_action", "0"));
            imageFocus.m_nFocusAction = (CAMERA_SETTING_ACTION)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "focus_action", "0"));

            // == ZOOM ==
            foreach (XElement no in element_zoom)
            {
                imageFocus.m_lstZoomControlLevel.Add(Convert.ToInt32(XMLHelper.GetAttribute(no, "zoom_control_level", "0")));
            }
            // == Focus ==
            foreach (XElement no in element_focus)
            {
                imageFocus.m_lstFocusControlLevel.Add(Convert.ToInt32(XMLHelper.GetAttribute(no, "focus_control_level", "0")));
            }

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_FOCUS_OPTION_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(imageFocus);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(imageFocus.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageFocusOptionsXML Unit Obj Error! UID[{0}]", imageFocus.m_nUID));
                return this.Res_ImageFocusOptionsXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageFocusOptionsXML Unit Obj Error! UID[{0}]", imageFocus.m_nUID));
                return this.Res_ImageFocusOptionsXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Focus control: a parameter with focus and zoom values, both defaulting to 0.
        /// </summary>
        protected unsafe int Req_ImageFocusControl(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ImageFocusControl imageFocusControl;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            imageFocusControl = new CommonLib.Control.ImageFocusControl();

            imageFocusControl.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            imageFocusControl.m_nParameter = (IMAGE_FOCUS_PARAM)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "parameter", IMAGE_FOCUS_PARAM.NONE));
            imageFocusControl.m_nFocus = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "focus", "0"));
            imageFocusControl.m_nZoom = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "zoom", "0"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.IMAGE_FOCUS_CONTROL;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(imageFocusControl);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(imageFocusControl.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageFocusControlXML Unit Obj Error! UID[{0}]", imageFocusControl.m_nUID));
                return this.Res_ImageFocusControlXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_ImageFocusControlXML Unit Obj Error! UID[{0}]", imageFocusControl.m_nUID));
                return this.Res_ImageFocusControlXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Defog get or set in one command. get, mode and level each default to 1 when absent, so a
        /// request carrying only uid becomes a get with mode 1 and level 1.
        /// </summary>
        protected unsafe int Req_Defog(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.DefogCtrl defog;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            defog = new CommonLib.Control.DefogCtrl();

            defog.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "uid", "0"));
            defog.m_bGet = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "get", "1")) != 0;
            defog.m_nMode = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "mode", "1"));
            defog.m_nLevel = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "level", "1"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.DEFOG;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(defog);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(defog.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_DefogXML Unit Obj Error! UID[{0}]", defog.m_nUID));
                return this.Res_DefogXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_DefogXML Unit Obj Error! UID[{0}]", defog.m_nUID));
                return this.Res_DefogXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Sets, deletes or locks bookmarks, turning every BOOKMARK child into one Bookmark in a
        /// single request. If any child's camera is unknown or not a Camera, the method replies at
        /// once through Res_BookmarkXML with VTAM_UNIT_IS_NULL, and none of the bookmarks are
        /// forwarded, including those already read.
        /// </summary>
        protected unsafe int Req_Bookmark(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Units.Bookmark bookmarkObj;
            XElement xnData = null;
            IEnumerable<XElement> xmlData;
            XMLHelper xmlhelper = null;
            xnData = GetElement(packet, ref xmlhelper);

            req = new RequestObj();

            // With no BOOKMARK children the loop does nothing, and the request is forwarded with
            // an empty data list.
            xmlData = xnData.Elements("BOOKMARK");
            foreach (XElement no in xmlData)
            {
                bookmarkObj = new CommonLib.Units.Bookmark();
                bookmarkObj.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(no, "uid", "0"));
                bookmarkObj.m_nCameraUID = Convert.ToUInt32(XMLHelper.GetAttribute(no, "camera_uid", "0"));
                // Times are parsed as signed 32-bit values and then cast to UInt32, so -1 is
                // stored as 4294967295.
                bookmarkObj.m_nStartTime = (UInt32)Convert.ToInt32(XMLHelper.GetAttribute(no, "start_time", "0"));
                bookmarkObj.m_nEndTime = (UInt32)Convert.ToInt32(XMLHelper.GetAttribute(no, "end_time", "0"));
                bookmarkObj.m_strDescription = XMLHelper.GetAttribute(no, "description");
                bookmarkObj.m_nOverlapTrackID = Convert.ToInt32(XMLHelper.GetAttribute(no, "overlap_trackID", "0"));
                bookmarkObj.m_nLockingFlag = Convert.ToUInt32(XMLHelper.GetAttribute(no, "lock_flag", "0"));

                // mtype is parsed as UInt32 and truncated to ushort, so 65537 becomes 1.
                bookmarkObj.m_nMType = (ushort)Convert.ToUInt32(XMLHelper.GetAttribute(no, "mtype", "0"));

                Unit camera = ObjectCenter.GetInstance().GetObject(bookmarkObj.m_nCameraUID);

                // strOID stays null when the UID does not resolve to a Camera.
                string strOID = null;
                if (camera is Camera)
                {
                    CommonLib.Control.NVRUtil.ConvertbyteOIDTostrOID(ref strOID, ((Camera)camera).m_byteOID);
                }
                bookmarkObj.m_strCameraOID = strOID;

                // 북마크 설정, 삭제 요청시 유닛이 없으면 북마크 설정 실패 전송
                Unit unitObj = ObjectCenter.GetInstance().GetObject(bookmarkObj.m_nCameraUID);
                if (unitObj == null)
                {
                    req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                }
                else if (unitObj.GetType() != typeof(Camera))
                {
                    // A non-Camera unit also reports VTAM_UNIT_IS_NULL here, where the other
                    // handlers use MEDIA_OPEN_NOT_CAMERA_ERROR.
                    req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                }

                if (req.m_nResCode != RES_CODE.SUCCESS)
                {
                    NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_BookmarkXML Unit Obj Error! CMD[{0}, UID[{1}]",
                        pHeader->m_nCommand, Convert.ToUInt32(XMLHelper.GetAttribute(no, "camera_uid", "0"))));
                    return this.Res_BookmarkXML(req);
                }

                // Only bookmarks that pass the check are added, in document order.
                req.m_lstData.Add(bookmarkObj);
            }

            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nSeqID = pHeader->m_nSeqID;
            // m_nParam2 is set to -1 for every bookmark command.
            req.m_nParam2 = -1;
            // A header command other than the three bookmark commands leaves m_nCommand at its
            // initial value, and the request is still forwarded.
            switch ((VNP_CMD)pHeader->m_nCommand)
            {
                case VNP_CMD.BOOKMARK_SET:
                    req.m_nCommand = REQ_TYPE.BOOKMARK_SET;
                    break;
                case VNP_CMD.BOOKMARK_DEL:
                    req.m_nCommand = REQ_TYPE.BOOKMARK_DEL;
                    break;
                case VNP_CMD.BOOKMARK_LOCK:
                    req.m_nCommand = REQ_TYPE.BOOKMARK_LOCK;
                    break;
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Bookmark query by time range and overlap track for one camera, which is passed on by its
        /// OID string.
        /// </summary>
        protected unsafe int Req_SelectBookmark(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Units.BookmarkQuery bQuery;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            Unit camera = ObjectCenter.GetInstance().GetObject(Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0")));

            string strOID = null;
            if (camera is Camera)
            {
                CommonLib.Control.NVRUtil.ConvertbyteOIDTostrOID(ref strOID, ((Camera)camera).m_byteOID);
            }

            bQuery = new CommonLib.Units.BookmarkQuery();
            bQuery.m_nStartTime = (UInt32)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "time_start", "0"));
            bQuery.m_nEndTime = (UInt32)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "time_end", "0"));
            bQuery.m_nOverlapTrackID = Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "overlap_trackID", "0"));
            bQuery.m_strCameraOID = strOID;

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_nCommand = REQ_TYPE.BOOKMARK_GET;
            req.m_lstData.Add(bQuery);

            // camera_uid is read again for the check, this time with no default, through a signed
            // parse cast to uint. Both failure codes are answered through Res_BookmarkXML.
            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "camera_uid")));
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_SelectBookmarkXML Unit Obj Error! CMD[{0}, CameraOID[{1}]",
                    pHeader->m_nCommand, bQuery.m_strCameraOID));
                return this.Res_BookmarkXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Res_SelectBookmarkXML Unit Obj Error! CMD[{0}, CameraOID[{1}]",
                    pHeader->m_nCommand, bQuery.m_strCameraOID));
                return this.Res_BookmarkXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Thumbnail of one camera at a given time, with the same local replies on a failed lookup
        /// as the image handlers.
        /// </summary>
        protected unsafe int Req_GetThumbnail(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.ThumbnailCtrl thumbnail;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            thumbnail = new CommonLib.Control.ThumbnailCtrl();

            thumbnail.m_nUID = Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "uid", "0"));
            // time is parsed unsigned, cast to int and converted as UTC, so 4294967295 becomes -1
            // before conversion.
            thumbnail.m_tTime = CommonLib.Control.NVRUtil.ConvertTimeTToDateTime((int)Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "time", "0")), DateTimeKind.Utc);
            
            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.THUMBNAIL_GET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(thumbnail);

            Unit unitObj = ObjectCenter.GetInstance().GetObject(thumbnail.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] Controlsession::Res_GetThumbnailXML Unit Obj Error! UID[{0}]", thumbnail.m_nUID));
                return this.Res_GetThumbnailXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                CommonLib.Control.NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] Controlsession::Res_GetThumbnailXML Unit Obj Error! UID[{0}]", thumbnail.m_nUID));
                return this.Res_GetThumbnailXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Alarm output setup attached to a camera UID. type and mode default to their NONE values
        /// and duration to 0, and the unit must be exactly a Camera.
        /// </summary>
        protected unsafe int Req_AlarmOutSetup(cmd_header_tag* pHeader, RecvPacket packet)
        {
            RequestObj req;
            CommonLib.Control.AlarmOutSetup alarmOutSetup;

            XMLHelper xmlhelper = null;
            XElement xmlData = GetElement(packet, ref xmlhelper);

            alarmOutSetup = new CommonLib.Control.AlarmOutSetup();

            alarmOutSetup.m_nUID = (int)Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "camera_uid", "0"));
            alarmOutSetup.m_nType = (ALARM_OUT_TYPE)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "type", ALARM_OUT_TYPE.NONE));
            alarmOutSetup.m_nMode = (ALARM_OUT_MODE)Convert.ToInt32(XMLHelper.GetAttribute(xmlData, "mode", ALARM_OUT_MODE.NONE));
            alarmOutSetup.m_nDuration = (int)Convert.ToUInt32(XMLHelper.GetAttribute(xmlData, "duration", "0"));

            req = new RequestObj();
            req.m_ProtocolType = NIW_PROTOCOL_TYPE.XML;
            req.m_lSessionID = (ushort)this.m_nSessID;
            req.m_nCommand = REQ_TYPE.ALARM_OUT_SETUP_SET;
            req.m_nSeqID = pHeader->m_nSeqID;
            req.m_lstData.Add(alarmOutSetup);

            Unit unitObj = ObjectCenter.GetInstance().GetObject((uint)alarmOutSetup.m_nUID);
            if (unitObj == null)
            {
                req.m_nResCode = RES_CODE.VTAM_UNIT_IS_NULL;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Req_AlarmOutSetup Unit Obj Error! UID[{0}]", alarmOutSetup.m_nUID));
                return this.Res_AlarmOutSetupXML(req);
            }

            if (unitObj.GetType() != typeof(Camera))
            {
                req.m_nResCode = RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;
                NVRUtil.OutputDebugString(1, this, Utility.NiwFormat("[ERROR][RES] ControlSession::Req_AlarmOutSetup Unit Obj Error! UID[{0}]", alarmOutSetup.m_nUID));
                return this.Res_AlarmOutSetupXML(req);
            }

            return StrgClientMan.GetInstance().Request(req);
        }

        /// <summary>
        /// Queues ReqObj, then drains the whole queue into StrgClientMan unless another caller is
        /// already draining. It returns 0 in every case, whether the request was sent by this call,
        /// by a concurrent drain, or failed.
        /// </summary>
        public int RequestEx(RequestObj ReqObj)
        {
            this.PushReqQueue(ReqObj);

            // The AutoResetEvent works as a try-lock here. A timeout of 0 never blocks. A
            // successful wait resets the event, so a second caller that arrives during the drain
            // gets false and leaves. Its request may land after the drain's last pop but before
            // the event is set again, so the gate is taken again while anything is queued.
            while (this.m_ReqQueue.Count > 0 && this.m_ReqEvent.WaitOne(0, false))
            {
                try
                {
                    while (true)
                    {
                        // PopReqQueue returns null once the queue is empty, which ends this drain
                        // pass.
                        RequestObj obj = this.PopReqQueue();
                        if (obj == null)
                        {
                            break;
                        }
                        // Requests go out in the order they were queued, possibly from several
                        // callers.
                        StrgClientMan.GetInstance().Request(obj);
                    }
                }
                catch (Exception ex)
                {
                    // A request that throws has already been popped and is dropped. The log names
                    // the request this call queued, which may differ from the one that failed. The
                    // outer loop then takes the gate again if anything remains.
                    NVRUtil.OutputDebugString(2, this, new StackFrame(true),
                        string.Format("[EXCEPTION] ControlSession::RequestEx REQ[{0}/{1}]", ReqObj.m_nCommand, ReqObj.m_nSubCommand) + ex.ToString());
                }
                finally
                {
                    // Set in finally so the gate reopens even after an exception; without this, no
                    // later call could drain.
                    m_ReqEvent.Set();
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Every change to m_ReqQueue goes through a Monitor on the queue itself. OnConnected takes
        /// the same lock when clearing it; RequestEx reads only its Count without it.
        /// </summary>
        public void PushReqQueue(RequestObj ReqObj)
        {
            Monitor.Enter(m_ReqQueue);
            m_ReqQueue.Enqueue(ReqObj);
            Monitor.Exit(m_ReqQueue);
        }

        /// <summary>
        /// Dequeues under the same lock as PushReqQueue and returns null when the queue is empty.
        /// </summary>
        public RequestObj PopReqQueue()
        {
            RequestObj ReqObj = null;
            Monitor.Enter(m_ReqQueue);
            if (m_ReqQueue.Count > 0)
            {
                ReqObj = m_ReqQueue.Dequeue();                
            }
            Monitor.Exit(m_ReqQueue);

            return ReqObj;
        }        

        /// <summary>
        /// True only while connected and when GetTickDiff between the last heartbeat and now
        /// exceeds 60000. OnConnected and Req_HeartBeatXML refresh the stored tick.
        /// </summary>
        public bool IsExpiredHeartBeat()
        {
            uint t = NetServerLib.BaseSession.GetTickCount();
            if (this.IsConnected && Win32API.GetTickDiff(m_tHeartbeat, t) > 60000)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts ControlSession instances, exact type only, whose user has the permission bit with
        /// value 16 set and whose m_nSearchCount is above 0. For three sessions where two have the
        /// bit and only one of those has a positive count, the result is 1. The calling session is
        /// counted like any other.
        /// </summary>
        public int GetDataSearchTokenCount()
        {
            int nCount = 0;
            List<BaseSession> sessionList = StrgClientMan.GetInstance().GetSessionListWithType(typeof(ControlSession));
            foreach (BaseSession session in sessionList)
            {
                if (session.GetType() != typeof(ControlSession))
                    continue;

                ControlSession svrSession = (ControlSession)session;
                if (((int)svrSession.m_User.m_nFuncPermission & 16) != 0)
                {
                    if (svrSession.m_nSearchCount > 0)
                    {
                        ++nCount;
                    }
                }
            }
            return nCount;
        }

        /// <summary>
        /// Appends under the list lock, so duplicates are allowed.
        /// </summary>
        public void AddTalkUID(uint nUID)
        {
            Monitor.Enter(m_lstTalkUID);
            m_lstTalkUID.Add(nUID);
            Monitor.Exit(m_lstTalkUID);
        }

        /// <summary>
        /// Removes the first matching UID and returns true, or returns false when it is absent.
        /// Returning right after Remove matters, because continuing to enumerate a List after it
        /// changes throws InvalidOperationException. The lock is released on both return paths.
        /// </summary>
        public bool DeleteTalkUID(uint nUID)
        {
            Monitor.Enter(m_lstTalkUID);
            foreach (uint uid in m_lstTalkUID)
            {
                if (uid == nUID)
                {
                    m_lstTalkUID.Remove(nUID);
                    Monitor.Exit(m_lstTalkUID);

                    return true;
                }
            }
            Monitor.Exit(m_lstTalkUID);
            return false;
        }
        /// <summary>
        /// Returns the value last passed to SetProtocolType, or the enum's default if it was never
        /// set.
        /// </summary>
        public NIW_PROTOCOL_TYPE GetProtocolType()
        {
            return m_protocolType;
        }

        public void SetProtocolType(NIW_PROTOCOL_TYPE type)
        {
            m_protocolType = type;
        }
        /// <summary>
        /// Dispose pattern: cleanup, here the removal of media requests, runs only when disposing
        /// is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }
        /// <summary>
        /// Seals the base Dispose, so derived classes extend cleanup through Dispose(bool).
        /// SuppressFinalize follows the cleanup.
        /// </summary>
        public sealed override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
