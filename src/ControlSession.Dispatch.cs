/*
 * Turns each received control packet into a call on its request handler. OnReceive reads the fixed
 * header at the start of the buffer, keeps its command code in m_nCurCommand so that replies built
 * during the handler carry it, and switches on that code. Binary request bodies are copied into a
 * zero-filled struct by CopyBody and passed by pointer; XML forms get the whole packet, and some
 * commands are taken in one form only, whatever the header flag says. The PTZ position commands
 * branch a second time in DispatchPtzPos. The panorama and PTZ image requests look up a file and
 * send its name, size and bytes through SendImage.
 */
using System;
using System.IO;
using System.Xml.Linq;
using CommonLib;
using CommonLib.Control;
using DataXmlHelper;
using NetServerLib;

namespace DllStrgClientMan
{
    public partial class ControlSession
    {
        /// <summary>
        /// The command code of the request being handled. Replies built from a RequestObj carry it.
        /// </summary>
        protected ushort m_nCurCommand;

        /// <summary>
        /// Hands a request to its handler by command code. A command with both forms goes to the
        /// XML handler when the header's XML flag is set, else to the binary one.
        /// </summary>
        protected override unsafe void OnReceive(RecvPacket packet)
        {
            // Packets too short for a header are dropped without a reply, since reading the header
            // from a shorter buffer would go past the array.
            if (packet.Buffer.Length < HEADER_SIZE)
                return;

            // Pinning keeps the buffer from moving while the pointer is in use; pHeader points
            // into the received buffer itself, so handlers that write to the header, as SendImage
            // does with m_nRes, change that buffer.
            fixed (byte* pBuffer = packet.Buffer)
            {
                cmd_header_tag* pHeader = (cmd_header_tag*)pBuffer;
                bool bXml = pHeader->m_nHasXmlBody != 0;
                // Stored before any handler runs, since SendResXML reads this field to stamp the
                // command code on its reply.
                m_nCurCommand = pHeader->m_nCommand;

                // A code with no case falls to default, where it is logged and no reply is sent.
                switch ((VNP_CMD)pHeader->m_nCommand)
                {
                    case VNP_CMD.LOGIN:
                        if (bXml)
                            Req_LogInXML(pHeader, packet);
                        else
                        {
                            // The struct is a local, so the pointer handed on stays valid only for
                            // the duration of the call.
                            vnp_req_login_tag req = CopyBody<vnp_req_login_tag>(packet);
                            Req_LogIn(pHeader, &req, NIW_PROTOCOL_TYPE.VNP);
                        }
                        break;
                    case VNP_CMD.LOGOUT: Req_LogOut(pHeader); break;
                    // Takes only the header; the body and the XML flag are not read for this
                    // command.
                    case VNP_CMD.MEDIA_INFO: Req_MediaInfoXML(pHeader); break;
                    case VNP_CMD.MEDIA_TALK_CONTROL:
                        {
                            vnp_media_talk_tag req = CopyBody<vnp_media_talk_tag>(packet);
                            Req_MediaTalkControl(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.MEDIA_CONTROL:
                        if (bXml)
                            Req_MediaControlXML(pHeader, packet);
                        else
                        {
                            vnp_search_control_tag req = CopyBody<vnp_search_control_tag>(packet);
                            Req_MediaControl(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.MEDIA_CLOSE:
                        {
                            // Read as XML whatever the header flag says; the uid and mid
                            // attributes name the unit and the media stream to close.
                            XMLHelper xmlhelper = null;
                            XElement xmlData = GetElement(packet, ref xmlhelper);
                            Req_MediaClose(XMLHelper.ToUInt32(XMLHelper.GetAttribute(xmlData, "uid")), XMLHelper.ToUInt32(XMLHelper.GetAttribute(xmlData, "mid")));
                        }
                        break;
                    case VNP_CMD.DIGITAL_AUTO_TRACKING: Req_SetDigitalAutoTrackingXML(pHeader, packet); break;
                    case VNP_CMD.OVERLAP_TRACK_SEARCH: Req_OverlapTrackSearchXML(pHeader, packet); break;
                    case VNP_CMD.RECORD:
                        {
                            vnp_record_tag req = CopyBody<vnp_record_tag>(packet);
                            Req_Record(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.CONFIG_EXPORT: Req_ConfigExportXML(pHeader, packet); break;
                    case VNP_CMD.ALARM_OUT:
                        if (bXml)
                            Req_AlarmOutXML(pHeader, packet);
                        else
                        {
                            vnp_alarm_out_tag req = CopyBody<vnp_alarm_out_tag>(packet);
                            Req_AlarmOut(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.HEARTBEAT: Req_HeartBeatXML(pHeader, packet); break;
                    case VNP_CMD.IV_RULE_INFO:
                        if (bXml)
                            Req_IVRuleInfoXML(pHeader, packet);
                        else
                        {
                            vnp_iv_rule_info_tag req = CopyBody<vnp_iv_rule_info_tag>(packet);
                            Req_IVRuleInfo(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.EXTERNAL_CONTROL_INFO:
                        {
                            vnp_target_object req = CopyBody<vnp_target_object>(packet);
                            Req_GetExternalControlInfo(pHeader, &req);
                        }
                        break;
                    case VNP_CMD.EXTERNAL_CONTROL:
                        if (bXml)
                            Req_ExternalControlXML(pHeader, packet);
                        else
                        {
                            VNP_EXTERNAL_CONTROL_UNIT req = CopyBody<VNP_EXTERNAL_CONTROL_UNIT>(packet);
                            Req_ExternalControl(pHeader, &req);
                        }
                        break;
                    // All four PTZ position commands go through one method that picks the form and
                    // the handler.
                    case VNP_CMD.PTZ_POS_GET:
                    case VNP_CMD.PTZ_POS_SET:
                    case VNP_CMD.PTZ_POS_SPEED_GET:
                    case VNP_CMD.PTZ_POS_SPEED_SET:
                        DispatchPtzPos(pHeader, packet, bXml);
                        break;
                    case VNP_CMD.PTZ_POS_NORMALIZE_GET: Req_PtzGetPosNormalizeXML(pHeader, packet); break;
                    case VNP_CMD.PTZ_POS_NORMALIZE_SET: Req_PtzSetPosNormalizeXML(pHeader, packet); break;
                    case VNP_CMD.DAY_NIGHT_GET: Req_DayNightGetXML(pHeader, packet); break;
                    case VNP_CMD.DAY_NIGHT_SET: Req_DayNightSetXML(pHeader, packet); break;
                    case VNP_CMD.SNMP_GET: Req_GetSnmp(pHeader, packet); break;
                    case VNP_CMD.FORENSIC_SEARCH: Req_ForensicSearch(pHeader, packet); break;
                    case VNP_CMD.IMAGE_ENHANCEMENT_OPTIONS: Req_ImageEnhancementOptions(pHeader, packet); break;
                    case VNP_CMD.IMAGE_ENHANCEMENT_GET: Req_ImageEnhancementGet(pHeader, packet); break;
                    case VNP_CMD.IMAGE_ENHANCEMENT_SET: Req_ImageEnhancementSet(pHeader, packet); break;
                    case VNP_CMD.IMAGE_CAMERA_OPTIONS: Req_ImageCameraOptions(pHeader, packet); break;
                    case VNP_CMD.IMAGE_CAMERA_GET: Req_ImageCameraGet(pHeader, packet); break;
                    case VNP_CMD.IMAGE_CAMERA_SET: Req_ImageCameraSet(pHeader, packet); break;
                    case VNP_CMD.AUTOTRACKING_OPTIONS: Req_AutotrackingOptions(pHeader, packet); break;
                    case VNP_CMD.AUTOTRACKING_CONTROL: Req_AutotrackingControl(pHeader, packet); break;
                    case VNP_CMD.AUTOTRACKING_GET: Req_AutotrackingGet(pHeader, packet); break;
                    case VNP_CMD.AUTOTRACKING_SET: Req_AutotrackingSet(pHeader, packet); break;
                    case VNP_CMD.IMAGE_FOCUS_OPTIONS: Req_ImageFocusOptions(pHeader, packet); break;
                    case VNP_CMD.IMAGE_FOCUS_CONTROL: Req_ImageFocusControl(pHeader, packet); break;
                    case VNP_CMD.DEFOG: Req_Defog(pHeader, packet); break;
                    // The three bookmark commands share one handler, which gets the header and so
                    // the command code to tell them apart.
                    case VNP_CMD.BOOKMARK_SET:
                    case VNP_CMD.BOOKMARK_DEL:
                    case VNP_CMD.BOOKMARK_LOCK:
                        Req_Bookmark(pHeader, packet);
                        break;
                    case VNP_CMD.BOOKMARK_SELECT: Req_SelectBookmark(pHeader, packet); break;
                    case VNP_CMD.THUMBNAIL: Req_GetThumbnail(pHeader, packet); break;
                    case VNP_CMD.ALARM_OUT_SETUP: Req_AlarmOutSetup(pHeader, packet); break;
                    case VNP_CMD.PANORAMA_IMAGE: Req_PanoramaImage(pHeader); break;
                    case VNP_CMD.PTZ_IMAGE:
                        {
                            vnp_ptz_image_req_tag req = CopyBody<vnp_ptz_image_req_tag>(packet);
                            Req_PtzImage(pHeader, &req);
                        }
                        break;
                    default:
                        // Logged at level 1 through NVRUtil, so command 999 prints as "[1] " plus
                        // the session's type name and ": [ERROR] Unknown command(999)".
                        NVRUtil.OutputDebugString(1, this, string.Format("[ERROR] Unknown command({0})", pHeader->m_nCommand));
                        break;
                }
            }
        }

        private unsafe void DispatchPtzPos(cmd_header_tag* pHeader, RecvPacket packet, bool bXml)
        {
            VNP_PTZ_POS req = CopyBody<VNP_PTZ_POS>(packet);
            // The command code picks get or set and position or speed; the XML flag then picks the
            // XML handler or the binary one with the copied struct.
            switch ((VNP_CMD)pHeader->m_nCommand)
            {
                case VNP_CMD.PTZ_POS_GET:
                    if (bXml) Req_PtzGetPosXML(pHeader, packet); else Req_PtzGetPos(pHeader, &req);
                    break;
                case VNP_CMD.PTZ_POS_SET:
                    if (bXml) Req_PtzSetPosXML(pHeader, packet); else Req_PtzSetPos(pHeader, &req);
                    break;
                case VNP_CMD.PTZ_POS_SPEED_GET:
                    if (bXml) Req_PtzGetPosSpeedXML(pHeader, packet); else Req_PtzGetPosSpeed(pHeader, &req);
                    break;
                case VNP_CMD.PTZ_POS_SPEED_SET:
                    if (bXml) Req_PtzSetPosSpeedXML(pHeader, packet); else Req_PtzSetPosSpeed(pHeader, &req);
                    break;
            }
        }

        /// <summary>
        /// The request structure after the header, copied as CopyPacketToVNPStruct does: a shorter
        /// body leaves the rest zero.
        /// </summary>
        private unsafe T CopyBody<T>(RecvPacket packet) where T : unmanaged
        {
            // default(T) zero-fills the struct, so fields the body does not reach stay 0: a
            // 16-byte struct copied from a 10-byte body keeps its last 6 bytes at zero.
            T body = default(T);
            IntPtr pBody = (IntPtr)(&body);
            // The body starts right after the header, so its length is the buffer length less
            // HEADER_SIZE, and the struct's size is passed beside it.
            CopyPacketToVNPStruct(packet.Buffer, HEADER_SIZE, &pBody, sizeof(T), packet.Buffer.Length - HEADER_SIZE);
            return body;
        }

        /// <summary>
        /// Replies with the newest panorama bitmap of the folder the registry names.
        /// </summary>
        protected unsafe int Req_PanoramaImage(cmd_header_tag* pHeader)
        {
            string strPath = "";
            string strImage = "";
            long nImageSize = 0;

            // When no folder is found the name stays empty and the size 0, so the reply goes out
            // with size 0 and no image bytes.
            if (GetPanoramaPath(ref strPath))
                nImageSize = GetPanoramaImageName(ref strPath, ref strImage);

            return SendImage(pHeader, "PANORAMA_IMAGE", strPath, strImage, nImageSize);
        }

        /// <summary>
        /// Replies with the JPEG of one PTZ preset, from the image ID's folder under the folder
        /// the registry names.
        /// </summary>
        protected unsafe int Req_PtzImage(cmd_header_tag* pHeader, vnp_ptz_image_req_tag* pReq)
        {
            string strPath = "";
            string strImage = "";
            long nImageSize = 0;

            if (GetPtzImagePath(ref strPath))
                nImageSize = GetPtzImageName(ref strPath, ref strImage, pReq);

            // The folder is the registry path plus a backslash and the preset ID: "C:\img" with ID
            // 3 gives "C:\img\3"; when no path is found it is "\3", but no file is read since the
            // size stays 0.
            return SendImage(pHeader, "PTZ_IMAGE", strPath + @"\" + pReq->m_nPTZImageID, strImage, nImageSize);
        }

        /// <summary>
        /// XML naming the image and its size, then the image's bytes; size 0 and no bytes when no
        /// image was found.
        /// </summary>
        private unsafe int SendImage(cmd_header_tag* pHeader, string strRootName, string strFolder, string strImage, long nImageSize)
        {
            // The file is read only when a size above 0 was found, and the image name is joined to
            // the folder with Path.Combine.
            byte[] aImage = (nImageSize > 0) ? File.ReadAllBytes(Path.Combine(strFolder, strImage)) : new byte[0];

            XMLHelper xmlhelper = new XMLHelper(strRootName);
            xmlhelper.SetAttribute("name", strImage);
            // The size sent is the length of the bytes actually read, not nImageSize, so the
            // attribute always matches the data that follows.
            xmlhelper.SetAttribute("size", aImage.Length);
            // The result is SUCCESS even when no image was found; the client tells the cases apart
            // by a size of 0.
            pHeader->m_nRes = (int)RES_CODE.SUCCESS;

            BeginSendEx(pHeader, xmlhelper, aImage);
            return 0;
        }
    }
}
