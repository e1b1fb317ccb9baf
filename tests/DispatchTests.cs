/*
 * Sends single commands over real loopback control connections to the StrgClientMan that Host
 * starts, and checks how each one is dispatched. Host provides device 100, camera 101, video 102,
 * alarm out 103, media 700 on the camera and media 701 on the device. A test connects, which
 * yields the session ID from a MEDIA_INFO reply, and sends one command with sequence 77 as XML
 * text or as a raw binary body. It then either takes the request handed on for that session and
 * compares its fields, or expects an error reply or silence. Silence is proven by a later
 * MEDIA_INFO reply coming back first, with no request from the session reaching Wire.Requests.
 */
using System;
using System.Text;
using CommonLib;
using DllStrgClientMan;
using MSLib.MSInfo;
using Xunit;

/// <summary>
/// Each command sent over a real control connection to the started StrgClientMan.
/// </summary>
public class DispatchTests
{
    /// <summary>
    /// The first byte 0xEE makes this OID differ from the camera (0xC1), alarm out (0xA0), device
    /// (0xD0) and video (0xB0) OIDs, so it names no unit.
    /// </summary>
    static readonly byte[] Unknown = Host.Oid(0xEE);

    /// <summary>
    /// A string body goes out as text. Any other body is cast to byte[] and sent as raw bytes, so a
    /// body of another type would throw InvalidCastException here.
    /// </summary>
    static Wire Send(VNP_CMD nCmd, object body, out uint nSessID)
    {
        Wire wire = Host.Connect(out nSessID);
        if (body is string)
            wire.Send(nCmd, 77, (string)body);
        else
            wire.Send(nCmd, 77, (byte[])body, false);
        return wire;
    }

    /// <summary>
    /// Each row holds a command, a body, the expected REQ_TYPE and checks written as "path=value"
    /// separated by ", ". Binary bodies come from Host.Bin, where a string is NUL-padded to the int
    /// after it, so "admin", 65 fills 65 bytes. Times are seconds from the Unix epoch, so 60 reads
    /// back as 1970-01-01T00:01:00. XML index 65539 (0x10003) comes back as m_nIndex 3, keeping
    /// only the low 16 bits. Start time -1 comes back as 4294967295. Each bookmark's camera OID is
    /// the hex form of Host.CameraOid.
    /// </summary>
    public static TheoryData<VNP_CMD, object, REQ_TYPE, string> Forwarded = new TheoryData<VNP_CMD, object, REQ_TYPE, string>
    {
        { VNP_CMD.LOGIN, Host.Bin("admin", 65, "secret", 65), REQ_TYPE.CAMERA_LOG_IN, "m_strName=admin, m_strPassword=secret, req.m_ProtocolType=VNP" },
        { VNP_CMD.LOGIN, "<LOGIN id=\"admin\" password=\"secret\" is_password_encryption=\"0\"/>", REQ_TYPE.CAMERA_LOG_IN, "m_strName=admin, m_strPassword=secret, m_nPasswordEncryted=1, req.m_ProtocolType=XML" },
        { VNP_CMD.MEDIA_TALK_CONTROL, Host.Bin((byte)0, Host.CameraOid, 1), REQ_TYPE.MEDIA_CONTROL, "m_nUID=101, m_nControl=TALK_STOP" },
        { VNP_CMD.MEDIA_CONTROL, Host.Bin(700, 2, 4, 60), REQ_TYPE.MEDIA_PLAY_CONTROL, "m_nUID=101, m_nParentUID=100, m_nControl=PLAY, m_nSpeed=4, m_tStart=1970-01-01T00:01:00, m_lstMediaID.Count=1" },
        { VNP_CMD.MEDIA_CONTROL, "<MEDIA_CONTROL mid=\"700\" cmd=\"6\" track_id=\"3\"/>", REQ_TYPE.MEDIA_PLAY_CONTROL, "m_nControl=STEP, m_nSpeed=-1, m_nTrackID=3" },
        { VNP_CMD.MEDIA_CLOSE, "<MEDIA_CLOSE uid=\"101\" mid=\"700\"/>", REQ_TYPE.MEDIA_CLOSE, "m_nMediaID=700, m_nStreamType=VIDEO, req.m_ProtocolType=XML" },
        { VNP_CMD.DIGITAL_AUTO_TRACKING, "<AUTO_TRACKING video_uid=\"102\" use_dat=\"5\" command_sub=\"2\"/>", REQ_TYPE.CAMERA_CH_SET_DIGITAL_AUTO_TRACKING, "m_nUID=102, req.m_nParam=5" },
        { VNP_CMD.OVERLAP_TRACK_SEARCH, "<OVERLAP_TRACK start=\"60\" end=\"120\"/>", REQ_TYPE.SEARCH_OVERLAP_TRACK_GET_PARAM, "m_tStart=1970-01-01T00:01:00, m_tEnd=1970-01-01T00:02:00" },
        { VNP_CMD.RECORD, Host.Bin(Host.CameraOid, 8, (byte)1), REQ_TYPE.CAMERA_RECORD, "m_nUID=101, m_nParentUID=100, m_nRecType=8, m_isStartManual=True" },
        { VNP_CMD.CONFIG_EXPORT, "<CONFIG_EXPORT uid=\"100\" file_name=\"dir\\unit.cfg\"/>", REQ_TYPE.CONFIG_GET, "m_nUID=100, m_strFileName2=dir\\unit.cfg, m_nUnitType=CONFIG_EXPORT, m_strFileName=" + MSInfoManager.Path + "Config\\Export\\unit.cfg" },
        { VNP_CMD.ALARM_OUT, Host.Bin("", 139, Host.AlarmOutOid, 1), REQ_TYPE.CAMERA_ALARM_OUT, "m_nUID=103, m_nEventStatus=1" },
        { VNP_CMD.ALARM_OUT, "<ALARM_OUT uid=\"103\" event_status=\"2\"/>", REQ_TYPE.CAMERA_ALARM_OUT, "m_nUID=103, m_nEventStatus=2" },
        { VNP_CMD.HEARTBEAT, "<HEARTBEAT/>", REQ_TYPE.HEART_BEAT, "req.m_lstData.Count=0" },
        { VNP_CMD.IV_RULE_INFO, Host.Bin(Host.CameraOid, 3), REQ_TYPE.IV_RULE, "m_nUID=101, m_nParentUID=100, m_nCommand=3" },
        { VNP_CMD.IV_RULE_INFO, "<IV_RULE uid=\"101\" iv_command=\"4\"/>", REQ_TYPE.IV_RULE, "m_nUID=101, m_nCommand=4" },
        { VNP_CMD.EXTERNAL_CONTROL_INFO, Host.Bin(101), REQ_TYPE.GET_EXTERNAL_CONTROL_INFO, "m_nUID=101, m_nParentPID=100" },
        { VNP_CMD.EXTERNAL_CONTROL, Host.Bin(101, (ushort)1, (ushort)2, (ushort)3, "aux", 64), REQ_TYPE.EXTERNAL_CONTROL, "m_nUID=101, m_nType=1, m_nStatus=2, m_nIndex=3, m_strName=aux" },
        { VNP_CMD.EXTERNAL_CONTROL, "<EXTERNAL_CONTROL uid=\"101\" type=\"1\" status=\"2\" index=\"65539\" name=\"aux\"/>", REQ_TYPE.EXTERNAL_CONTROL, "m_nType=1, m_nIndex=3, m_strName=aux" },
        { VNP_CMD.PTZ_POS_GET, Host.Bin(101), REQ_TYPE.PTZ_POSITION_GET, "m_nUID=101, m_nParentPID=100, req.m_ProtocolType=VNP" },
        { VNP_CMD.PTZ_POS_GET, "<PTZ uid=\"101\"/>", REQ_TYPE.PTZ_POSITION_GET, "m_nUID=101, req.m_ProtocolType=XML" },
        { VNP_CMD.PTZ_POS_SET, Host.Bin(101, 10, 20, 30), REQ_TYPE.PTZ_POSITION_SET, "m_nPan=10, m_nTilt=20, m_nZoom=30, m_nParentPID=100" },
        { VNP_CMD.PTZ_POS_SET, "<PTZ uid=\"101\" pan=\"10\" tilt=\"20\" zoom=\"30\"/>", REQ_TYPE.PTZ_POSITION_SET, "m_nPan=10, m_nTilt=20, m_nZoom=30" },
        { VNP_CMD.PTZ_POS_SPEED_GET, Host.Bin(101), REQ_TYPE.PTZ_POSITION_SPEED_GET, "m_nUID=101, req.m_ProtocolType=VNP" },
        { VNP_CMD.PTZ_POS_SPEED_GET, "<PTZ uid=\"101\"/>", REQ_TYPE.PTZ_POSITION_SPEED_GET, "m_nUID=101, req.m_ProtocolType=XML" },
        { VNP_CMD.PTZ_POS_SPEED_SET, Host.Bin(101, 10, 20, 30, 5), REQ_TYPE.PTZ_POSITION_SPEED_SET, "m_nPan=10, m_nZoom=30, m_nSpeed=5" },
        { VNP_CMD.PTZ_POS_SPEED_SET, "<PTZ uid=\"101\" pan=\"10\" tilt=\"20\" zoom=\"30\" speed=\"5\"/>", REQ_TYPE.PTZ_POSITION_SPEED_SET, "m_nTilt=20, m_nSpeed=5" },
        { VNP_CMD.PTZ_POS_NORMALIZE_GET, "<PTZ uid=\"101\"/>", REQ_TYPE.PTZ_POSITION_NORMALIZE_GET, "m_nUID=101, m_nParentPID=100" },
        { VNP_CMD.PTZ_POS_NORMALIZE_SET, "<PTZ uid=\"101\" pan=\"0.5\" tilt=\"0.25\" zoom=\"1\" speed=\"2\"/>", REQ_TYPE.PTZ_POSITION_NORMALIZE_SET, "m_nPan=0.5, m_nTilt=0.25, m_nSpeed=2" },
        { VNP_CMD.DAY_NIGHT_GET, "<DAY_NIGHT uid=\"999\" mode=\"1\"/>", REQ_TYPE.WDR_DAY_NIGHT_GET, "m_nUID=999, m_nMode=1" },
        { VNP_CMD.DAY_NIGHT_SET, "<DAY_NIGHT uid=\"101\" mode=\"2\"/>", REQ_TYPE.WDR_DAY_NIGHT_SET, "m_nUID=101, m_nMode=2" },
        { VNP_CMD.SNMP_GET, "<SNMP/>", REQ_TYPE.SNMP_GET, "req.m_lstData.Count=1" },
        { VNP_CMD.FORENSIC_SEARCH, "<FORENSIC_SEARCH uid=\"101\" track_id=\"4\" time_end=\"20\"><DETECTION_AREA enable=\"1\"><POINT x=\"1\" y=\"2\"/></DETECTION_AREA><VIRTUAL_RULE rule_id=\"6\"/><VIRTUAL_RULE/></FORENSIC_SEARCH>", REQ_TYPE.FORENSIC_SEARCH_START, "m_nTrackID=4, m_tEnd=20, m_lstDetectionArea.Count=1, m_lstVirtualRule.Count=2" },
        { VNP_CMD.IMAGE_ENHANCEMENT_OPTIONS, "<IMAGE_ENHANCEMENT_OPTIONS camera_uid=\"101\" dis_enable_action=\"2\"/>", REQ_TYPE.IMAGE_ENHANCEMENT_OPTION_GET, "m_nUID=101, m_nDISEnableAction=2" },
        { VNP_CMD.IMAGE_ENHANCEMENT_GET, "<IMAGE_ENHANCEMENT camera_uid=\"101\" parameter=\"1\" dis_enable=\"1\"/>", REQ_TYPE.IMAGE_ENHANCEMENT_GET, "m_nParameter=1, m_bDISEnable=True" },
        { VNP_CMD.IMAGE_ENHANCEMENT_SET, "<IMAGE_ENHANCEMENT camera_uid=\"101\" dis_enable=\"0\"/>", REQ_TYPE.IMAGE_ENHANCEMENT_SET, "m_nParameter=NONE, m_bDISEnable=False" },
        { VNP_CMD.IMAGE_CAMERA_OPTIONS, "<IMAGE_CAMERA_OPTIONS camera_uid=\"101\" piris_position_max=\"9\" daynight_mode_range=\"3\"/>", REQ_TYPE.IMAGE_CAMERA_OPTION_GET, "m_nPIRISPositionMax=9, m_nDayNightModeRange=3, m_nWDRLevelAction=NONE" },
        { VNP_CMD.IMAGE_CAMERA_GET, "<IMAGE_CAMERA camera_uid=\"101\"><IMAGE_CAMERA_BACKLIGHT wdr_level=\"2\"/><IMAGE_CAMERA_EXPOSURE piris_position=\"7\"/><IMAGE_CAMERA_DAYNIGHT daynight_mode=\"1\"/></IMAGE_CAMERA>", REQ_TYPE.IMAGE_CAMERA_GET, "m_ImageCameraBacklight.m_nWDRLevel=2, m_ImageCameraExposure.m_nPIRISPosition=7, m_ImageCameraDayNight.m_nDayNightMode=1" },
        { VNP_CMD.IMAGE_CAMERA_SET, "<IMAGE_CAMERA camera_uid=\"101\"/>", REQ_TYPE.IMAGE_CAMERA_SET, "m_nUID=101, m_ImageCameraExposure.m_nPIRISPosition=0" },
        { VNP_CMD.AUTOTRACKING_OPTIONS, "<AUTOTRACKING_OPTIONS camera_uid=\"101\" enable_action=\"1\"/>", REQ_TYPE.AUTOTRACKING_OPTIONS_GET, "m_nEnableAction=1" },
        { VNP_CMD.AUTOTRACKING_CONTROL, "<AUTOTRACKING_CONTROL camera_uid=\"101\" target_lock_coodinate_x=\"3\" target_lock_coodinate_y=\"4\"/>", REQ_TYPE.AUTOTRACKING_CONTROL, "m_nTargetLockCoordinateX=3, m_nTargetLockCoordinateY=4" },
        { VNP_CMD.AUTOTRACKING_GET, "<AUTOTRACKING camera_uid=\"101\" enable=\"1\"/>", REQ_TYPE.AUTOTRACKING_GET, "m_bEnable=True" },
        { VNP_CMD.AUTOTRACKING_SET, "<AUTOTRACKING camera_uid=\"101\" parameter=\"2\"/>", REQ_TYPE.AUTOTRACKING_SET, "m_nParameter=2, m_bEnable=False" },
        { VNP_CMD.IMAGE_FOCUS_OPTIONS, "<IMAGE_FOCUS_OPTIONS camera_uid=\"101\"><ZOOM_CONTROL_LEVEL zoom_control_level=\"1\"/><ZOOM_CONTROL_LEVEL/><FOCUS_CONTROL_LEVEL/></IMAGE_FOCUS_OPTIONS>", REQ_TYPE.IMAGE_FOCUS_OPTION_GET, "m_lstZoomControlLevel.Count=2, m_lstFocusControlLevel.Count=1" },
        { VNP_CMD.IMAGE_FOCUS_CONTROL, "<IMAGE_FOCUS_CONTROL camera_uid=\"101\" focus=\"5\" zoom=\"6\"/>", REQ_TYPE.IMAGE_FOCUS_CONTROL, "m_nFocus=5, m_nZoom=6" },
        { VNP_CMD.DEFOG, "<DEFOG uid=\"101\" get=\"0\" mode=\"2\"/>", REQ_TYPE.DEFOG, "m_bGet=False, m_nMode=2, m_nLevel=1" },
        { VNP_CMD.BOOKMARK_SET, "<BOOKMARKS><BOOKMARK camera_uid=\"101\" start_time=\"-1\" description=\"d\"/><BOOKMARK camera_uid=\"101\"/></BOOKMARKS>", REQ_TYPE.BOOKMARK_SET, "req.m_lstData.Count=2, m_nStartTime=4294967295, m_strDescription=d, m_strCameraOID=C1010203040506070809, req.m_nParam2=-1" },
        { VNP_CMD.BOOKMARK_DEL, "<BOOKMARKS/>", REQ_TYPE.BOOKMARK_DEL, "req.m_lstData.Count=0" },
        { VNP_CMD.BOOKMARK_LOCK, "<BOOKMARKS><BOOKMARK camera_uid=\"101\" lock_flag=\"1\"/></BOOKMARKS>", REQ_TYPE.BOOKMARK_LOCK, "m_nLockingFlag=1" },
        { VNP_CMD.BOOKMARK_SELECT, "<BOOKMARK camera_uid=\"101\" time_start=\"1\" time_end=\"2\"/>", REQ_TYPE.BOOKMARK_GET, "m_nEndTime=2, m_strCameraOID=C1010203040506070809" },
        { VNP_CMD.THUMBNAIL, "<THUMBNAIL uid=\"101\" time=\"60\"/>", REQ_TYPE.THUMBNAIL_GET, "m_nUID=101, m_tTime=1970-01-01T00:01:00" },
        { VNP_CMD.ALARM_OUT_SETUP, "<ALARM_OUT_SETUP camera_uid=\"101\" type=\"1\" mode=\"2\" duration=\"30\"/>", REQ_TYPE.ALARM_OUT_SETUP_SET, "m_nType=1, m_nMode=2, m_nDuration=30" },
    };

    [Theory]
    [MemberData(nameof(Forwarded))]
    public void CommandReachesTheHostWithItsValues(VNP_CMD nCmd, object body, REQ_TYPE nExpected, string strChecks)
    {
        uint nSessID;
        using (Wire wire = Send(nCmd, body, out nSessID))
        {
            // NextRequest is keyed on this connection's session ID, so requests from other
            // sessions do not match.
            RequestObj req = Wire.NextRequest(nSessID);
            Assert.Equal(nExpected, req.m_nCommand);
            // MEDIA_CLOSE is the one forwarded command whose request is not checked for sequence
            // 77.
            if (nCmd != VNP_CMD.MEDIA_CLOSE)
                Assert.Equal(77, req.m_nSeqID);

            foreach (string strCheck in strChecks.Split(new[] { ", " }, StringSplitOptions.None))
            {
                // The split stops at the first '=', so a value that contains '=' would stay whole.
                string[] pair = strCheck.Split(new[] { '=' }, 2);
                bool bReq = pair[0].StartsWith("req.");
                // A "req." prefix reads from the RequestObj itself, with the four prefix
                // characters removed. Any other path reads from the first item in m_lstData, so a
                // check without the prefix needs at least one item.
                object target = bReq ? req : req.m_lstData[0];
                string strPath = bReq ? pair[0].Substring(4) : pair[0];
                object actual = Host.Raw(target, strPath);
                // Enum fields are compared by parsing the expected name, such as "TALK_STOP" or
                // "NONE", into the field's own enum type. Other values are compared as
                // invariant-culture text, with DateTime in the "s" format.
                if (actual is Enum)
                    Assert.Equal(Enum.Parse(actual.GetType(), pair[1]), actual);
                else
                    Assert.Equal(pair[1], Host.Value(target, strPath));
            }
        }
    }

    /// <summary>
    /// -1 is not a result code here; it marks a case where no reply at all is expected.
    /// </summary>
    const int Silence = -1;
    /// <summary>
    /// These two codes separate a unit that is not found from a unit that exists but is not a
    /// camera.
    /// </summary>
    const int NotFound = (int)RES_CODE.VTAM_UNIT_IS_NULL, NotCamera = (int)RES_CODE.MEDIA_OPEN_NOT_CAMERA_ERROR;

    /// <summary>
    /// Each command with a unit that does not exist and with a unit of the wrong kind, and what
    /// each draws: silence or an error reply.
    /// </summary>
    public static TheoryData<VNP_CMD, object, object, int, int> Refused = new TheoryData<VNP_CMD, object, object, int, int>
    {
        { VNP_CMD.MEDIA_TALK_CONTROL, Host.Bin((byte)0, Unknown, 0), Host.Bin((byte)0, Host.DeviceOid, 0), Silence, Silence },
        { VNP_CMD.MEDIA_CONTROL, Host.Bin(999, 2, 1, 0), Host.Bin(701, 2, 1, 0), Silence, Silence },
        { VNP_CMD.MEDIA_CONTROL, "<M mid=\"999\" cmd=\"2\"/>", "<M mid=\"701\" cmd=\"2\"/>", Silence, Silence },
        { VNP_CMD.MEDIA_CLOSE, "<M uid=\"999\" mid=\"700\"/>", "<M uid=\"100\" mid=\"700\"/>", Silence, Silence },
        { VNP_CMD.MEDIA_CLOSE, "<M uid=\"101\" mid=\"999\"/>", "<M uid=\"101\" mid=\"999\"/>", (int)RES_CODE.MEDIA_CLOSE_MEDIA_INFO_ERROR, (int)RES_CODE.MEDIA_CLOSE_MEDIA_INFO_ERROR },
        { VNP_CMD.DIGITAL_AUTO_TRACKING, "<A video_uid=\"999\" use_dat=\"1\"/>", "<A video_uid=\"101\" use_dat=\"1\"/>", Silence, Silence },
        { VNP_CMD.RECORD, Host.Bin(Unknown, 1, (byte)0), Host.Bin(Host.DeviceOid, 1, (byte)0), Silence, Silence },
        { VNP_CMD.CONFIG_EXPORT, "<C uid=\"999\"/>", "<C uid=\"101\"/>", Silence, Silence },
        { VNP_CMD.ALARM_OUT, Host.Bin("", 139, Unknown, 1), Host.Bin("", 139, Host.CameraOid, 1), Silence, Silence },
        { VNP_CMD.ALARM_OUT, "<A uid=\"999\" event_status=\"1\"/>", "<A uid=\"101\" event_status=\"1\"/>", Silence, Silence },
        { VNP_CMD.IV_RULE_INFO, Host.Bin(Unknown, 1), Host.Bin(Host.DeviceOid, 1), Silence, Silence },
        { VNP_CMD.IV_RULE_INFO, "<I uid=\"999\"/>", "<I uid=\"100\"/>", Silence, Silence },
        { VNP_CMD.EXTERNAL_CONTROL_INFO, Host.Bin(999), Host.Bin(100), Silence, Silence },
        { VNP_CMD.EXTERNAL_CONTROL, Host.Bin(999, 0), Host.Bin(100, 0), Silence, Silence },
        { VNP_CMD.EXTERNAL_CONTROL, "<E uid=\"999\" type=\"0\" status=\"0\" index=\"0\"/>", "<E uid=\"100\" type=\"0\" status=\"0\" index=\"0\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_GET, Host.Bin(999), Host.Bin(100), Silence, Silence },
        { VNP_CMD.PTZ_POS_GET, "<P uid=\"999\"/>", "<P uid=\"100\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_SET, Host.Bin(999), Host.Bin(100), Silence, Silence },
        { VNP_CMD.PTZ_POS_SET, "<P uid=\"999\" pan=\"0\" tilt=\"0\" zoom=\"0\"/>", "<P uid=\"100\" pan=\"0\" tilt=\"0\" zoom=\"0\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_SPEED_GET, Host.Bin(999), Host.Bin(100), Silence, Silence },
        { VNP_CMD.PTZ_POS_SPEED_GET, "<P uid=\"999\"/>", "<P uid=\"100\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_SPEED_SET, Host.Bin(999), Host.Bin(100), Silence, Silence },
        { VNP_CMD.PTZ_POS_SPEED_SET, "<P uid=\"999\" pan=\"0\" tilt=\"0\" zoom=\"0\" speed=\"0\"/>", "<P uid=\"100\" pan=\"0\" tilt=\"0\" zoom=\"0\" speed=\"0\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_NORMALIZE_GET, "<P uid=\"999\"/>", "<P uid=\"100\"/>", Silence, Silence },
        { VNP_CMD.PTZ_POS_NORMALIZE_SET, "<P uid=\"999\" pan=\"0\" tilt=\"0\" zoom=\"0\" speed=\"0\"/>", "<P uid=\"100\" pan=\"0\" tilt=\"0\" zoom=\"0\" speed=\"0\"/>", Silence, Silence },
        { VNP_CMD.FORENSIC_SEARCH, "<F uid=\"999\"/>", "<F uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_ENHANCEMENT_OPTIONS, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_ENHANCEMENT_GET, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_ENHANCEMENT_SET, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_CAMERA_OPTIONS, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_CAMERA_GET, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_CAMERA_SET, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.AUTOTRACKING_OPTIONS, "<A camera_uid=\"999\"/>", "<A camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.AUTOTRACKING_CONTROL, "<A camera_uid=\"999\"/>", "<A camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.AUTOTRACKING_GET, "<A camera_uid=\"999\"/>", "<A camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.AUTOTRACKING_SET, "<A camera_uid=\"999\"/>", "<A camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_FOCUS_OPTIONS, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.IMAGE_FOCUS_CONTROL, "<I camera_uid=\"999\"/>", "<I camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.DEFOG, "<D uid=\"999\"/>", "<D uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.BOOKMARK_SET, "<B><BOOKMARK camera_uid=\"101\"/><BOOKMARK camera_uid=\"999\"/></B>", "<B><BOOKMARK camera_uid=\"100\"/></B>", NotFound, NotFound },
        { VNP_CMD.BOOKMARK_SELECT, "<B camera_uid=\"999\"/>", "<B camera_uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.THUMBNAIL, "<T uid=\"999\"/>", "<T uid=\"100\"/>", NotFound, NotCamera },
        { VNP_CMD.ALARM_OUT_SETUP, "<A camera_uid=\"999\"/>", "<A camera_uid=\"100\"/>", NotFound, NotCamera },
    };

    /// <summary>
    /// Each row holds two bodies for the same command: one naming a unit that does not exist (999
    /// or the Unknown OID) and one naming a unit of the wrong kind, mostly device 100. Media close
    /// is special. An unknown or non-camera unit is silent, but an unknown media on camera 101
    /// draws MEDIA_CLOSE_MEDIA_INFO_ERROR. Bookmark set answers NotFound for both bodies: once for
    /// a list where only the second bookmark is unknown, and once for a device.
    /// </summary>
    [Theory]
    [MemberData(nameof(Refused))]
    public void UnknownOrWrongUnitDrawsItsErrorReplyOrSilence(VNP_CMD nCmd, object unknownBody, object wrongKindBody, int nUnknown, int nWrongKind)
    {
        // Each body is sent on its own fresh connection, so the second check never sees leftovers
        // from the first.
        AssertRefused(nCmd, unknownBody, nUnknown);
        AssertRefused(nCmd, wrongKindBody, nWrongKind);
    }

    static void AssertRefused(VNP_CMD nCmd, object body, int nExpected)
    {
        uint nSessID;
        using (Wire wire = Send(nCmd, body, out nSessID))
        {
            // When an error is expected, the reply echoes the command and this session's ID, and
            // carries the code both as the header result and as the XML result attribute.
            if (nExpected != Silence)
            {
                Wire.Reply reply = wire.Read();
                Assert.Equal((ushort)nCmd, reply.Command);
                Assert.Equal(nExpected, reply.Res);
                Assert.Equal(nSessID, reply.SessionID);
                Assert.Contains("result=\"" + nExpected + "\"", reply.Xml);
            }
            AssertNothingMore(wire, nSessID);
        }
    }

    /// <summary>
    /// A media info request answered next shows that nothing was sent or handed on before it.
    /// </summary>
    static void AssertNothingMore(Wire wire, uint nSessID)
    {
        // Sequence 78 is sent after the command under test. Replies are read in order, so if this
        // MEDIA_INFO reply is the next one read, the earlier command sent no reply before it.
        wire.Send(VNP_CMD.MEDIA_INFO, 78, "<MEDIA_INFO/>");
        Assert.Equal((ushort)VNP_CMD.MEDIA_INFO, wire.Read().Command);
        RequestObj req;
        // TryTake empties the whole collection, including requests from other sessions. The check
        // fails if any taken request carries this connection's session ID.
        while (Wire.Requests.TryTake(out req))
            Assert.NotEqual((ushort)nSessID, req.m_lSessionID);
    }

    [Fact]
    public void LogoutAndMediaInfoAreAnsweredByTheSession()
    {
        uint nSessID;
        using (Wire wire = Host.Connect(out nSessID))
        {
            // A logout with an empty body is answered by the session with the same sequence,
            // result 0 and an empty body.
            wire.Send(VNP_CMD.LOGOUT, 5, new byte[0], false);
            Wire.Reply reply = wire.Read();
            Assert.Equal((ushort)VNP_CMD.LOGOUT, reply.Command);
            Assert.Equal(5, reply.SeqID);
            Assert.Equal(0, reply.Res);
            Assert.Empty(reply.Body);

            wire.Send(VNP_CMD.MEDIA_INFO, 6, "<MEDIA_INFO/>");
            reply = wire.Read();
            Assert.Equal(6, reply.SeqID);
            // The MEDIA_INFO reply reports protocol 0 and the media port Host started with,
            // followed by a timezone attribute.
            Assert.StartsWith("<MEDIA_INFO protocol=\"0\" port=\"" + Host.MediaPort + "\" timezone=\"", reply.Xml);
            AssertNothingMore(wire, nSessID);
        }
    }

    [Fact]
    public void SessionGoesOnReadingAfterAHandlerThrows()
    {
        uint nSessID;
        using (Wire wire = Host.Connect(out nSessID))
        {
            // No uid: Convert.ToInt32("") throws inside the handler.
            wire.Send(VNP_CMD.EXTERNAL_CONTROL, 1, "<E/>");
            // Sequence 2 is sent straight after the failing sequence 1.
            wire.Send(VNP_CMD.PTZ_POS_GET, 2, "<P uid=\"101\"/>");
            // The first request for this session is sequence 2, so the failed command handed
            // nothing on and reading did not stop.
            Assert.Equal(2, Wire.NextRequest(nSessID).m_nSeqID);
        }
    }
}
