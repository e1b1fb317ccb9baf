/*
 * Wire layouts and codes for the vnp protocol. Every struct uses Pack = 1, so field order and
 * sizes match the bytes exactly, with no padding. Packets are read by casting a pointer into the
 * received buffer and sent by copying a struct's bytes. Structs that begin with vnp_header_tag are
 * whole packet headers; the others are bodies that follow a header. Fixed arrays are stored inline
 * and count their full size, so MEDIA_HEADER2's 512 uints alone take 2048 bytes.
 */
using System.Runtime.InteropServices;
using NetServerLib;

namespace DllStrgClientMan
{
    /// <summary>
    /// The packet type in the vnp header.
    /// </summary>
    public enum VNP_PACKET_TYPE : ushort
    {
        COMMAND = 1,
        MEDIA_BIND = 2,
        /// <summary>
        /// After the 12-byte vnp header comes a 24-byte MEDIA_HEADER, so the frame starts at byte
        /// 36.
        /// </summary>
        MEDIA = 3,
        /// <summary>
        /// After the vnp header comes a 2066-byte MEDIA_HEADER2, so the frame starts at byte 2078.
        /// </summary>
        MEDIA2 = 4,
    }

    /// <summary>
    /// cmd_header_tag.m_nCommand. A command with a binary and an XML form has one code, and
    /// m_nHasXmlBody picks the form.
    /// </summary>
    public enum VNP_CMD : ushort
    {
        /// <summary>
        /// The values are the codes carried on the wire. Renumbering a member changes which command
        /// a peer's code maps to.
        /// </summary>
        LOGIN = 1,
        LOGOUT = 2,
        MEDIA_INFO = 3,
        MEDIA_TALK_CONTROL = 4,
        MEDIA_CONTROL = 5,
        MEDIA_CLOSE = 6,
        DIGITAL_AUTO_TRACKING = 7,
        OVERLAP_TRACK_SEARCH = 8,
        RECORD = 9,
        CONFIG_EXPORT = 10,
        ALARM_OUT = 11,
        HEARTBEAT = 12,
        IV_RULE_INFO = 13,
        EXTERNAL_CONTROL_INFO = 14,
        EXTERNAL_CONTROL = 15,
        PTZ_POS_GET = 16,
        PTZ_POS_SET = 17,
        PTZ_POS_SPEED_GET = 18,
        PTZ_POS_SPEED_SET = 19,
        PTZ_POS_NORMALIZE_GET = 20,
        PTZ_POS_NORMALIZE_SET = 21,
        DAY_NIGHT_GET = 22,
        DAY_NIGHT_SET = 23,
        SNMP_GET = 24,
        FORENSIC_SEARCH = 25,
        IMAGE_ENHANCEMENT_OPTIONS = 26,
        IMAGE_ENHANCEMENT_GET = 27,
        IMAGE_ENHANCEMENT_SET = 28,
        IMAGE_CAMERA_OPTIONS = 29,
        IMAGE_CAMERA_GET = 30,
        IMAGE_CAMERA_SET = 31,
        AUTOTRACKING_OPTIONS = 32,
        AUTOTRACKING_CONTROL = 33,
        AUTOTRACKING_GET = 34,
        AUTOTRACKING_SET = 35,
        IMAGE_FOCUS_OPTIONS = 36,
        IMAGE_FOCUS_CONTROL = 37,
        DEFOG = 38,
        BOOKMARK_SET = 105,
        BOOKMARK_DEL = 106,
        BOOKMARK_LOCK = 107,
        BOOKMARK_SELECT = 108,
        THUMBNAIL = 109,
        ALARM_OUT_SETUP = 110,
        PANORAMA_IMAGE = 111,
        PTZ_IMAGE = 112,
    }

    /// <summary>
    /// The 38-byte header of every control request and reply; the body follows at byte 38.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct cmd_header_tag
    {
        /// <summary>
        /// Takes 12 bytes, so m_nCommand sits at byte 12.
        /// </summary>
        public vnp_header_tag m_Header;
        public ushort m_nCommand;
        public byte m_nSubCommand;
        public ushort m_nSeqID;
        public int m_nRes;
        /// <summary>
        /// At byte 21: 12 for the vnp header, plus 2, 1, 2 and 4 for the fields before it.
        /// </summary>
        public uint m_nSessionID;
        /// <summary>
        /// At byte 25.
        /// </summary>
        public byte m_nHasXmlBody;
        /// <summary>
        /// These 12 bytes bring the header to 38, the body offset given above.
        /// </summary>
        public fixed byte m_aReserved[12];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct evt_header_tag
    {
        public vnp_header_tag m_Header;
        /// <summary>
        /// At byte 12, so this header is 13 bytes.
        /// </summary>
        public byte m_nHasXmlBody;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_req_login_tag
    {
        /// <summary>
        /// Fixed-length text fields of 65 bytes each, 130 bytes in total.
        /// </summary>
        public fixed sbyte m_szID[65];
        public fixed sbyte m_szPassword[65];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_media_talk_tag
    {
        public byte m_nReserved;
        /// <summary>
        /// Stored inline, which makes this struct 15 bytes: 1 + 10 + 4.
        /// </summary>
        public fixed byte m_aOID[10];
        public int m_nStart;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct vnp_search_control_tag
    {
        public int m_nMediaID;
        public int m_nSearchCtrl;
        public int m_nSpeed;
        public int m_nTimePos;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_record_tag
    {
        /// <summary>
        /// This struct is 15 bytes: 10 + 4 + 1.
        /// </summary>
        public fixed byte m_aOID[10];
        public int m_nRecType;
        public byte m_isStartManual;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_alarm_out_tag
    {
        /// <summary>
        /// This struct is 153 bytes: 139 + 10 + 4.
        /// </summary>
        public fixed sbyte m_szName[139];
        public fixed byte m_aOID[10];
        public int m_nEventStatus;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct vnp_iv_rule_info_tag
    {
        public fixed byte m_aOID[10];
        /// <summary>
        /// This struct is 14 bytes: 10 + 4.
        /// </summary>
        public int m_nCommand;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct vnp_target_object
    {
        public int m_nUID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct VNP_EXTERNAL_CONTROL_UNIT
    {
        public int m_nUID;
        public ushort m_nType;
        public ushort m_nStatus;
        public ushort m_nIndex;
        /// <summary>
        /// The name is stored inline, which makes the unit 74 bytes: 4 + 2 + 2 + 2 + 64.
        /// </summary>
        public fixed sbyte m_szName[64];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNP_PTZ_POS
    {
        public int m_nUID;
        public int m_nPan;
        public int m_nTilt;
        public int m_nZoom;
        /// <summary>
        /// Five ints, 20 bytes.
        /// </summary>
        public int m_nSpeed;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct vnp_ptz_image_req_tag
    {
        public int m_nPTZImageID;
        public int m_nPresetID;
    }

    /// <summary>
    /// Follows the vnp header of a MEDIA packet. m_nFlags: 1 first packet, 2 last packet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct MEDIA_HEADER
    {
        public byte m_nType;
        /// <summary>
        /// Offsets: the type at 0, the OID at 1 to 10, the flags at 11, reserved bytes at 12 to 17,
        /// the sequence at 18 and the frame length at 20, giving 24 bytes.
        /// </summary>
        public fixed byte m_aOID[10];
        public byte m_nFlags;
        public fixed byte m_aReserved[6];
        public ushort m_nSequence;
        public int m_nFrameLength;
    }

    /// <summary>
    /// Follows the vnp header of a MEDIA2 packet: the talk audio goes to m_nUIDCount units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct MEDIA_HEADER2
    {
        public byte m_nType;
        /// <summary>
        /// 2048 bytes inline, always sent in full whatever m_nUIDCount holds.
        /// </summary>
        public fixed uint m_aUID[512];
        /// <summary>
        /// At byte 2049, right after the UID array.
        /// </summary>
        public uint m_nUIDCount;
        public byte m_nFlags;
        public fixed byte m_aReserved[6];
        public ushort m_nSequence;
        /// <summary>
        /// At byte 2062, which makes the struct 2066 bytes.
        /// </summary>
        public int m_nFrameLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct vnp_media_tag
    {
        public vnp_header_tag m_Header;
        /// <summary>
        /// The two parts make 36 bytes, so BeginSendEx sets the vnp length to 36 - 12 + frame
        /// length, that is 24 + frame length.
        /// </summary>
        public MEDIA_HEADER m_Media;
    }

    /// <summary>
    /// The first packet on a media connection: the control session it belongs to and its stream
    /// type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct vnp_media_bind_tag
    {
        public vnp_header_tag m_Header;
        /// <summary>
        /// At byte 12. OnReceive needs a packet of at least 20 bytes before it reads this field.
        /// </summary>
        public uint m_nSessID;
        /// <summary>
        /// Bind casts this to STREAM_TYPE and keeps it as the session's stream type.
        /// </summary>
        public uint m_nStreamType;
    }
}
