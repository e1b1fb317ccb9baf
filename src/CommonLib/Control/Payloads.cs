/*
 * Plain data objects that carry a request's payload, built by a control session and placed in
 * RequestObj.m_lstData for the host to act on. They hold only public fields and no logic, so the
 * meaning of each enum or number is left to the host. The example host prints them by reflecting
 * over these public fields, so a field added here appears in its output with no other change; a
 * byte-array field whose name contains OID prints as hex. Fields that hold lists or nested objects
 * start filled, so a new instance never carries null there.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.Control
{
    public class Record
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public RECORD_TYPE m_nRecType;
        public bool m_isStartManual;
    }

    public class CfgExport
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public string m_strFileName;
        public string m_strFileName2;
        public UNIT_TYPE m_nUnitType;
    }

    public class IVRuleInfo
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public uint m_nCommand;
    }

    public class OverlapTrack
    {
        public DateTime m_tStart;
        public DateTime m_tEnd;
    }

    /// <summary>
    /// m_aOID starts as ten zero bytes, the same length as the unit OIDs, and prints as twenty hex
    /// digits; m_nUID here is an int, unlike the uint UIDs of most payloads.
    /// </summary>
    public class PtzPos
    {
        public byte[] m_aOID = new byte[10];
        public int m_nUID;
        public uint m_nParentPID;
        public int m_nPan;
        public int m_nTilt;
        public int m_nZoom;
        public int m_nSpeed;
    }

    /// <summary>
    /// Pan, tilt and zoom are floats here while the speed stays an int, unlike the all-int fields
    /// of PtzPos.
    /// </summary>
    public class PtzPosNormalize
    {
        public byte[] m_aOID = new byte[10];
        public int m_nUID;
        public uint m_nParentPID;
        public float m_nPan;
        public float m_nTilt;
        public float m_nZoom;
        public int m_nSpeed;
    }

    public class ExternalControlList
    {
        public byte[] m_aOID = new byte[10];
        public uint m_nUID;
        public uint m_nParentPID;
    }

    public class ExternalControlUnit
    {
        public byte[] m_aOID = new byte[10];
        public uint m_nUID;
        public uint m_nParentPID;
        public EXTERNAL_CONTROL_TYPE m_nType;
        public EXTERNAL_AUX_STATUS m_nStatus;
        public ushort m_nIndex;
        public string m_strName;
    }

    public class DayNight
    {
        public uint m_nUID;
        public DAY_NIGHT_MODE m_nMode;
    }

    /// <summary>
    /// Has no fields, so the example host's Format prints it as "SnmpInfo{}".
    /// </summary>
    public class SnmpInfo
    {
    }

    /// <summary>
    /// A class with a single two-argument constructor, so each point is built with both
    /// coordinates, as in new PointF(1.5f, 2f).
    /// </summary>
    public class PointF
    {
        public PointF(float fX, float fY)
        {
            m_fX = fX;
            m_fY = fY;
        }

        public float m_fX;
        public float m_fY;
    }

    public class DetectionArea
    {
        public bool m_bEnable;
        /// <summary>
        /// Starts as an empty list, so points can be added without a null check; the host prints
        /// the list as a bracketed, comma-separated list of points.
        /// </summary>
        public List<PointF> m_lstPoint = new List<PointF>();
    }

    public class VirtualRule
    {
        public uint m_nRuleID;
        public IV_RULE_TYPE m_nIvRuleType;
        public IV_RULE_DETECT_TYPE m_nIvRuleDetectType;
        public bool m_bEnable;
        public List<PointF> m_lstPoint = new List<PointF>();
    }

    /// <summary>
    /// m_tStart and m_tEnd are raw uint values, not DateTime as in OverlapTrack; the two lists
    /// start empty, not null.
    /// </summary>
    public class ForensicSearch
    {
        public int m_nUID;
        public int m_nTrackID;
        public uint m_tStart;
        public uint m_tEnd;
        public IV_RULE_DETECTION_AREA_TYPE m_nDetectionAreaType;
        public List<DetectionArea> m_lstDetectionArea = new List<DetectionArea>();
        public List<VirtualRule> m_lstVirtualRule = new List<VirtualRule>();
    }

    public class ImageEnhancementOptions
    {
        public uint m_nUID;
        public CAMERA_SETTING_ACTION m_nDISEnableAction;
    }

    public class ImageEnhancement
    {
        public uint m_nUID;
        public IMAGE_ENHANCEMENT_PARAM m_nParameter;
        public bool m_bDISEnable;
    }

    /// <summary>
    /// Each setting pairs an action with a range or limit, and PIRIS position carries a min and a
    /// max rather than a single range value.
    /// </summary>
    public class ImageCameraOptions
    {
        public uint m_nUID;
        public CAMERA_SETTING_ACTION m_nCompensationModeAction;
        public CAMERA_SETTING_ACTION m_nWDRLevelAction;
        public CAMERA_SETTING_ACTION m_nPIRISPositionAction;
        public CAMERA_SETTING_ACTION m_nDayNightModeAction;
        public IMAGE_CAMERA_COMPENSATION_MODE m_nCompensationModeRange;
        public uint m_nPIRISPositionMax;
        public uint m_nPIRISPositionMin;
        public IMAGE_CAMERA_DAYNIGHT_MODE m_nDayNightModeRange;
    }

    public class ImageCameraBacklight
    {
        public IMAGE_CAMERA_BACKLIGHT_PARAM m_nParameter;
        public IMAGE_CAMERA_COMPENSATION_MODE m_nCompensationMode;
        public IMAGE_SETTING_LEVEL m_nWDRLevel;
    }

    public class ImageCameraExposure
    {
        public IMAGE_CAMERA_EXPOSURE_PARAM m_nParameter;
        public IMAGE_CAMERA_PIRISMODE m_nPIRISMode;
        public uint m_nPIRISPosition;
    }

    public class ImageCameraDayNight
    {
        public IMAGE_CAMERA_DAYNIGHT_PARAM m_nParameter;
        public IMAGE_CAMERA_DAYNIGHT_MODE m_nDayNightMode;
    }

    /// <summary>
    /// The three setting groups are created with the object, so the host can write into them at
    /// once without allocating them.
    /// </summary>
    public class ImageCamera
    {
        public uint m_nUID;
        public ImageCameraBacklight m_ImageCameraBacklight = new ImageCameraBacklight();
        public ImageCameraExposure m_ImageCameraExposure = new ImageCameraExposure();
        public ImageCameraDayNight m_ImageCameraDayNight = new ImageCameraDayNight();
    }

    public class AutotrackingOptions
    {
        public uint m_nUID;
        public CAMERA_SETTING_ACTION m_nTargetLockCoodinateAction;
        public CAMERA_SETTING_ACTION m_nEnableAction;
    }

    public class AutotrackingControl
    {
        public uint m_nUID;
        public AUTOTRACKING_PARAM m_nParameter;
        public int m_nTargetLockCoordinateX;
        public int m_nTargetLockCoordinateY;
    }

    public class Autotracking
    {
        public uint m_nUID;
        public AUTOTRACKING_PARAM m_nParameter;
        public bool m_bEnable;
    }

    /// <summary>
    /// The zoom and focus levels start as empty lists that the host fills.
    /// </summary>
    public class ImageFocusOptions
    {
        public uint m_nUID;
        public CAMERA_SETTING_ACTION m_nZoomAction;
        public CAMERA_SETTING_ACTION m_nFocusAction;
        public List<int> m_lstZoomControlLevel = new List<int>();
        public List<int> m_lstFocusControlLevel = new List<int>();
    }

    public class ImageFocusControl
    {
        public uint m_nUID;
        public IMAGE_FOCUS_PARAM m_nParameter;
        public int m_nFocus;
        public int m_nZoom;
    }

    public class DefogCtrl
    {
        public uint m_nUID;
        public bool m_bGet;
        public uint m_nMode;
        public uint m_nLevel;
    }

    public class ThumbnailCtrl
    {
        public uint m_nUID;
        public DateTime m_tTime;
    }

    /// <summary>
    /// m_nUID is an int here, as in PtzPos, while most payloads use uint.
    /// </summary>
    public class AlarmOutSetup
    {
        public int m_nUID;
        public ALARM_OUT_TYPE m_nType;
        public ALARM_OUT_MODE m_nMode;
        public int m_nDuration;
    }
}
