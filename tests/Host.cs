using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using CommonLib;
using CommonLib.Units;
using DllStrgClientMan;
using Xunit;

/// <summary>
/// StrgClientMan started once on loopback with a few units, as the host would do it.
/// </summary>
public static class Host
{
    public static readonly int ControlPort = Wire.FreePort(), MediaPort = Wire.FreePort();
    public static readonly byte[] CameraOid = Oid(0xC1), AlarmOutOid = Oid(0xA0), DeviceOid = Oid(0xD0);

    static Host()
    {
        ObjectCenter center = ObjectCenter.GetInstance();
        center.AddObject(new Device { m_nUID = 100, m_byteOID = DeviceOid });
        center.AddObject(new Camera { m_nUID = 101, m_nParentPID = 100, m_byteOID = CameraOid });
        center.AddObject(new Video { m_nUID = 102, m_nParentPID = 101, m_byteOID = Oid(0xB0) });
        center.AddObject(new AlarmOut { m_nUID = 103, m_nParentPID = 100, m_byteOID = AlarmOutOid });
        MediaCenter.GetInstance().AddMediaRequest(new MediaReqData { m_nMediaID = 700, m_aOID = CameraOid, m_nStreamType = STREAM_TYPE.VIDEO });
        MediaCenter.GetInstance().AddMediaRequest(new MediaReqData { m_nMediaID = 701, m_aOID = DeviceOid });
        Wire.Drain();
        StrgClientMan.GetInstance().Start(ControlPort, MediaPort);
    }

    public static byte[] Oid(byte b)
    {
        return new byte[] { b, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
    }

    /// <summary>
    /// A control connection, with the session ID its media info reply carries.
    /// </summary>
    public static Wire Connect(out uint nSessID)
    {
        Wire wire = new Wire(ControlPort);
        wire.Send(VNP_CMD.MEDIA_INFO, 1, "<MEDIA_INFO/>");
        nSessID = wire.Read().SessionID;
        return wire;
    }

    /// <summary>
    /// Little-endian bytes of ints, ushorts, bytes, byte arrays and strings (NUL-padded to the
    /// width that follows them as an int).
    /// </summary>
    public static byte[] Bin(params object[] parts)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        for (int i = 0; i < parts.Length; i++)
        {
            object part = parts[i];
            if (part is int) w.Write((int)part);
            else if (part is ushort) w.Write((ushort)part);
            else if (part is byte) w.Write((byte)part);
            else if (part is byte[]) w.Write((byte[])part);
            else
            {
                byte[] aText = new byte[(int)parts[++i]];
                Encoding.ASCII.GetBytes((string)part).CopyTo(aText, 0);
                w.Write(aText);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The object at a path of fields and properties, such as "m_lstData.Count".
    /// </summary>
    public static object Raw(object obj, string strPath)
    {
        foreach (string strName in strPath.Split('.'))
        {
            FieldInfo field = obj.GetType().GetField(strName);
            obj = (field != null) ? field.GetValue(obj) : obj.GetType().GetProperty(strName).GetValue(obj, null);
        }
        return obj;
    }

    public static string Value(object obj, string strPath)
    {
        obj = Raw(obj, strPath);
        return (obj is DateTime) ? ((DateTime)obj).ToString("s") : Convert.ToString(obj, CultureInfo.InvariantCulture);
    }
}
