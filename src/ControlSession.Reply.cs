/*
 * Sends every reply of a control session. Each BeginSendEx overload ends in the one taking a byte
 * array, which stamps this session's ID on the header before it goes out. SendResXML answers a
 * request from its RequestObj with a fresh header that carries the command code stored by
 * OnReceive, the request's sequence ID and its result, and each Res_*XML method only picks the XML
 * root name for that reply. DeleteAllMediaRequest drops from MediaCenter every media request
 * recorded under this session's ID.
 */
using CommonLib;
using DataXmlHelper;

namespace DllStrgClientMan
{
    public partial class ControlSession
    {
        /// <summary>
        /// Every reply goes out here, stamped with this session's ID.
        /// </summary>
        protected unsafe void BeginSendEx(cmd_header_tag* pHeader, byte[] aBody)
        {
            // Overwrites whatever session ID the header held, including that of a received header
            // being reused for the reply.
            pHeader->m_nSessionID = this.m_nSessID;
            // The whole array is sent, from offset 0 to its length.
            BeginSendEx(pHeader, aBody, 0, aBody.Length);
        }

        /// <summary>
        /// The header with a body of nBodyLength zero bytes.
        /// </summary>
        protected unsafe void BeginSendEx(cmd_header_tag* pHeader, int nBodyLength)
        {
            // A length of 0 sends the header alone; a negative length throws OverflowException
            // when the array is created.
            BeginSendEx(pHeader, new byte[nBodyLength]);
        }

        protected void DeleteAllMediaRequest()
        {
            MediaCenter.GetInstance().DeleteMediaRequestListWithSessID(this.m_nSessID);
        }

        /// <summary>
        /// Answers a request at once: the header carries the command code being handled, the
        /// request's sequence ID and result, and the XML body is strRootName with the result.
        /// </summary>
        private unsafe int SendResXML(RequestObj req, string strRootName)
        {
            // A new header rather than the received one, so only the fields set below and by
            // MakeVnpHeader reach the client.
            cmd_header_tag header = new cmd_header_tag();
            MediaSession.MakeVnpHeader(&header.m_Header, (ushort)VNP_PACKET_TYPE.COMMAND);
            // The wire command code comes from m_nCurCommand, since the RequestObj holds only its
            // REQ_TYPE, which is numbered differently.
            header.m_nCommand = m_nCurCommand;
            header.m_nSeqID = req.m_nSeqID;
            // The result goes into both the header and the XML body: MEDIA_OPEN_NOT_CAMERA_ERROR
            // gives 2 in each.
            header.m_nRes = (int)req.m_nResCode;

            XMLHelper xmlhelper = new XMLHelper(strRootName);
            xmlhelper.SetAttribute("result", (int)req.m_nResCode);
            // The header is a local, so its address is valid only while BeginSendEx runs.
            BeginSendEx(&header, xmlhelper);
            return 0;
        }

        protected int Res_MediaRequestXML(RequestObj req) { return SendResXML(req, "MEDIA_REQUEST"); }
        protected int Res_ForensicSearchXML(RequestObj req) { return SendResXML(req, "FORENSIC_SEARCH"); }
        protected int Res_ImageEnhancementOptionsXML(RequestObj req) { return SendResXML(req, "IMAGE_ENHANCEMENT_OPTIONS"); }
        /// <summary>
        /// Get and Set replies share one root name, so the client tells them apart only by the
        /// command code in the header.
        /// </summary>
        protected int Res_ImageEnhancementGetXML(RequestObj req) { return SendResXML(req, "IMAGE_ENHANCEMENT"); }
        protected int Res_ImageEnhancementSetXML(RequestObj req) { return SendResXML(req, "IMAGE_ENHANCEMENT"); }
        protected int Res_ImageCameraOptionsXML(RequestObj req) { return SendResXML(req, "IMAGE_CAMERA_OPTIONS"); }
        protected int Res_ImageCameraGetXML(RequestObj req) { return SendResXML(req, "IMAGE_CAMERA"); }
        protected int Res_ImageCameraSetXML(RequestObj req) { return SendResXML(req, "IMAGE_CAMERA"); }
        protected int Res_AutotrackingOptionsXML(RequestObj req) { return SendResXML(req, "AUTOTRACKING_OPTIONS"); }
        protected int Res_AutotrackingControlXML(RequestObj req) { return SendResXML(req, "AUTOTRACKING_CONTROL"); }
        protected int Res_AutotrackingGetXML(RequestObj req) { return SendResXML(req, "AUTOTRACKING"); }
        protected int Res_AutotrackingSetXML(RequestObj req) { return SendResXML(req, "AUTOTRACKING"); }
        protected int Res_ImageFocusOptionsXML(RequestObj req) { return SendResXML(req, "IMAGE_FOCUS_OPTIONS"); }
        protected int Res_ImageFocusControlXML(RequestObj req) { return SendResXML(req, "IMAGE_FOCUS_CONTROL"); }
        protected int Res_DefogXML(RequestObj req) { return SendResXML(req, "DEFOG"); }
        protected int Res_BookmarkXML(RequestObj req) { return SendResXML(req, "BOOKMARK"); }
        protected int Res_GetThumbnailXML(RequestObj req) { return SendResXML(req, "THUMBNAIL"); }
        protected int Res_AlarmOutSetupXML(RequestObj req) { return SendResXML(req, "ALARM_OUT_SETUP"); }
    }
}
