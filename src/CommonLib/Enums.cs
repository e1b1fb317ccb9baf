/*
 * Names the numbers that travel between a session and the host: the request types, the result
 * codes sent back, media control and talk states, stream types and protocol kinds. Implicitly
 * numbered members take their value from their place in the list, so reordering or inserting a
 * member changes every value that follows it. Enums whose members mean nothing in this library are
 * declared empty or with only NONE, so a value passes through as a bare number.
 */
using System;

namespace CommonLib
{
    /// <summary>
    /// Members count up from 0 in declaration order; the example host prints m_nCommand, so these
    /// names are what appear in its output.
    /// </summary>
    public enum REQ_TYPE
    {
        CAMERA_LOG_IN,
        MEDIA_CONTROL,
        MEDIA_PLAY_CONTROL,
        MEDIA_CLOSE,
        control_talk,
        CAMERA_CH_SET_DIGITAL_AUTO_TRACKING,
        SEARCH_OVERLAP_TRACK_GET_PARAM,
        CAMERA_RECORD,
        CONFIG_GET,
        CAMERA_ALARM_OUT,
        HEART_BEAT,
        IV_RULE,
        GET_EXTERNAL_CONTROL_INFO,
        EXTERNAL_CONTROL,
        PTZ_POSITION_GET,
        PTZ_POSITION_SET,
        PTZ_POSITION_SPEED_GET,
        PTZ_POSITION_SPEED_SET,
        PTZ_POSITION_NORMALIZE_GET,
        PTZ_POSITION_NORMALIZE_SET,
        WDR_DAY_NIGHT_GET,
        WDR_DAY_NIGHT_SET,
        SNMP_GET,
        FORENSIC_SEARCH_START,
        IMAGE_ENHANCEMENT_OPTION_GET,
        IMAGE_ENHANCEMENT_GET,
        IMAGE_ENHANCEMENT_SET,
        IMAGE_CAMERA_OPTION_GET,
        IMAGE_CAMERA_GET,
        IMAGE_CAMERA_SET,
        AUTOTRACKING_OPTIONS_GET,
        AUTOTRACKING_CONTROL,
        AUTOTRACKING_GET,
        AUTOTRACKING_SET,
        IMAGE_FOCUS_OPTION_GET,
        IMAGE_FOCUS_CONTROL,
        DEFOG,
        BOOKMARK_SET,
        BOOKMARK_DEL,
        BOOKMARK_LOCK,
        BOOKMARK_GET,
        THUMBNAIL_GET,
        ALARM_OUT_SETUP_SET,
    }

    /// <summary>
    /// The int of a code is what SendResXML writes to both the reply header and its result
    /// attribute, so MEDIA_CLOSE_MEDIA_INFO_ERROR goes out as 3.
    /// </summary>
    public enum RES_CODE
    {
        SUCCESS = 0,
        VTAM_UNIT_IS_NULL,
        MEDIA_OPEN_NOT_CAMERA_ERROR,
        MEDIA_CLOSE_MEDIA_INFO_ERROR,
    }

    /// <summary>
    /// The talk state of a media session is set from the control session under TALK_START and
    /// TALK_STOP and read back under the *_ok names, so each pair shares one value.
    /// </summary>
    public enum MEDIA_CONTROL
    {
        STOP = 1,
        PLAY = 2,
        PAUSE = 3,
        SEEK = 4,
        STEP = 5,
        EOS = 9,
        TALK_START = 10,
        TALK_STOP = 11,
        media_ctrl_talk_start = 12,
        /// <summary>
        /// Aliases share the value of TALK_START (10) and TALK_STOP (11), so ToString on such a
        /// value may print either name.
        /// </summary>
        media_ctrl_talk_start_ok = TALK_START,
        media_ctrl_talk_stop_ok = TALK_STOP,
    }

    /// <summary>
    /// Values are powers of two so they combine: VIDEO | METADATA is 5 and prints as "VIDEO,
    /// METADATA".
    /// </summary>
    [Flags]
    public enum STREAM_TYPE
    {
        VIDEO = 1,
        AUDIO = 2,
        METADATA = 4,
        TALK = 8,
    }

    public enum PROTOCOL_TYPE
    {
        TCP = 0,
        PROTOCOL_UDP = 1,
    }

    public enum NIW_PROTOCOL_TYPE
    {
        VNP = 0,
        XML = 1,
    }

    public enum MAN_TYPE
    {
        NONE = 0,
        STRG_CLIENT_MAN,
    }

    public enum UNIT_TYPE
    {
        CONFIG_EXPORT = 1,
    }

    // The enums below carry the numbers the client sends; the host gives them their meaning.
    public enum RECORD_TYPE { }
    /// <summary>
    /// An empty enum still holds any int value cast to it, and ToString prints the number, so
    /// (DAY_NIGHT_MODE)2 shows as "2".
    /// </summary>
    public enum DAY_NIGHT_MODE { }
    public enum EXTERNAL_CONTROL_TYPE { }
    public enum EXTERNAL_AUX_STATUS { }
    public enum IV_RULE_TYPE { }
    public enum IV_RULE_DETECT_TYPE { }
    public enum IV_RULE_DETECTION_AREA_TYPE { }
    /// <summary>
    /// NONE is 0, the value every such field has in a newly created payload.
    /// </summary>
    public enum CAMERA_SETTING_ACTION { NONE = 0 }
    public enum IMAGE_ENHANCEMENT_PARAM { NONE = 0 }
    public enum IMAGE_SETTING_LEVEL { NONE = 0 }
    public enum IMAGE_CAMERA_BACKLIGHT_PARAM { NONE = 0 }
    public enum IMAGE_CAMERA_COMPENSATION_MODE { NONE = 0 }
    public enum IMAGE_CAMERA_EXPOSURE_PARAM { NONE = 0 }
    public enum IMAGE_CAMERA_PIRISMODE { NONE = 0 }
    public enum IMAGE_CAMERA_DAYNIGHT_PARAM { NONE = 0 }
    public enum IMAGE_CAMERA_DAYNIGHT_MODE { NONE = 0 }
    public enum AUTOTRACKING_PARAM { NONE = 0 }
    public enum IMAGE_FOCUS_PARAM { NONE = 0 }
    public enum ALARM_OUT_TYPE { NONE = 0 }
    public enum ALARM_OUT_MODE { NONE = 0 }
}
