using System;
using System.Threading;
using CommonLib;
using NetServerLib;

namespace DllStrgClientMan
{
    public partial class MediaSession
    {
        /// <summary>
        /// The first packet binds this connection to its control session and stream type; every
        /// later one is talk audio after a MEDIA_HEADER or a MEDIA_HEADER2, as the vnp type says.
        /// </summary>
        protected override unsafe void OnReceive(RecvPacket packet)
        {
            fixed (byte* pBuffer = packet.Buffer)
            {
                if (m_nParentSessID == 0)
                {
                    if (packet.Buffer.Length < sizeof(vnp_media_bind_tag))
                        return;
                    Bind(((vnp_media_bind_tag*)pBuffer)->m_nSessID, (STREAM_TYPE)((vnp_media_bind_tag*)pBuffer)->m_nStreamType);
                    return;
                }

                ushort nType = ((vnp_header_tag*)pBuffer)->m_nType;
                int nHeaderSize = (nType == (ushort)VNP_PACKET_TYPE.MEDIA) ? sizeof(MEDIA_HEADER) : sizeof(MEDIA_HEADER2);
                if ((nType != (ushort)VNP_PACKET_TYPE.MEDIA && nType != (ushort)VNP_PACKET_TYPE.MEDIA2)
                    || packet.Buffer.Length < VNP_HEADER_SIZE + nHeaderSize)
                    return;

                byte[] btFrame = new byte[packet.Buffer.Length - VNP_HEADER_SIZE - nHeaderSize];
                Buffer.BlockCopy(packet.Buffer, VNP_HEADER_SIZE + nHeaderSize, btFrame, 0, btFrame.Length);

                if (nType == (ushort)VNP_PACKET_TYPE.MEDIA)
                    DispatchAudioPacket((MEDIA_HEADER*)(pBuffer + VNP_HEADER_SIZE), btFrame);
                else
                    DispatchAudioPacket2((MEDIA_HEADER2*)(pBuffer + VNP_HEADER_SIZE), btFrame);
            }
        }

        /// <summary>
        /// Becomes the media session of the control session's media requests of this stream type;
        /// OnDisConnected undoes the link.
        /// </summary>
        protected void Bind(uint nParentSessID, STREAM_TYPE nStreamType)
        {
            foreach (MediaReqData ReqInfo in MediaCenter.GetInstance().GetMediaRequestListWithSessID(nParentSessID))
            {
                Monitor.Enter(ReqInfo);

                if ((ReqInfo.m_nStreamType & nStreamType) != 0)
                    ReqInfo.m_MediaSess = this;

                Monitor.Exit(ReqInfo);
            }

            // Set last, so that a look-up by parent and stream type finds the session linked.
            m_nStreamType = nStreamType;
            m_nParentSessID = nParentSessID;
        }

        protected unsafe void BeginSendEx(MEDIA_HEADER* pHeader, Byte[] btFrame, int nOffset, int nLength)
        {
            vnp_media_tag packet = new vnp_media_tag();
            MakeVnpHeader(&packet.m_Header, (ushort)VNP_PACKET_TYPE.MEDIA);
            packet.m_Media = *pHeader;
            BeginSendEx(&packet, btFrame, nOffset, nLength);
        }
    }
}
