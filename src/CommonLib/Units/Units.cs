/*
 * The units the host loads and registers with ObjectCenter, each with a UID and a parent UID. Each
 * subclass declares its own ten-byte m_byteOID rather than Unit doing so, so code holding a Unit
 * must cast it to the right type to reach the OID, as the example host does for cameras.
 */
namespace CommonLib.Units
{
    public class Unit
    {
        public uint m_nUID;
        public uint m_nParentPID;
    }

    public class Device : Unit
    {
        public byte[] m_byteOID = new byte[10];
    }

    public class Camera : Unit
    {
        public byte[] m_byteOID = new byte[10];
        public int m_nActivationIndex;
    }

    public class Video : Unit
    {
        public byte[] m_byteOID = new byte[10];
    }

    public class AlarmIn : Unit
    {
        public byte[] m_byteOID = new byte[10];
    }

    public class AlarmOut : Unit
    {
        public byte[] m_byteOID = new byte[10];
        public int m_nEventStatus;
    }

    public class User
    {
        public string m_strName = "";
        public string m_strPassword = "";
        public int m_nPasswordEncryted;
        public uint m_nFuncPermission;
    }

    public class Bookmark
    {
        public uint m_nUID;
        public uint m_nCameraUID;
        public string m_strCameraOID;
        public uint m_nStartTime;
        public uint m_nEndTime;
        public string m_strDescription;
        public int m_nOverlapTrackID;
        public uint m_nLockingFlag;
        public ushort m_nMType;
    }

    public class BookmarkQuery
    {
        public string m_strCameraOID;
        public uint m_nStartTime;
        public uint m_nEndTime;
        public int m_nOverlapTrackID;
    }
}
