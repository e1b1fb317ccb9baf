// The host's part and no more: loads units and media streams from an XML file into ObjectCenter
// and MediaCenter, starts StrgClientMan, and prints each request handed to it.
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CommonLib;
using CommonLib.Units;
using DllStrgClientMan;

static class Program
{
    static int Main(string[] args)
    {
        // Exactly three arguments are required; any other count prints the usage line and exits
        // with code 2 before anything is loaded.
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: ExampleHost.exe UNITS.xml CONTROL_PORT MEDIA_PORT");
            return 2;
        }

        XElement units = XDocument.Load(args[0]).Root;
        // Every element that is not MEDIA is registered first, so the camera lookups in the next
        // loop find their cameras wherever the MEDIA elements sit in the file.
        foreach (XElement element in units.Elements().Where(e => e.Name != "MEDIA"))
            ObjectCenter.GetInstance().AddObject(MakeUnit(element));

        foreach (XElement element in units.Elements("MEDIA"))
        {
            // camera_uid must name a unit loaded above, and that unit must be a CAMERA element, or
            // the cast to Camera below throws InvalidCastException.
            Unit camera = ObjectCenter.GetInstance().GetObject((uint)element.Attribute("camera_uid"));
            MediaReqData media = new MediaReqData();
            media.m_nMediaID = (uint)element.Attribute("mid");
            media.m_nUID = camera.m_nUID;
            media.m_aOID = ((Camera)camera).m_byteOID;
            // STREAM_TYPE is a flags enum, so Enum.Parse also accepts a comma list: "VIDEO, AUDIO"
            // parses to 1 | 2 = 3.
            media.m_nStreamType = (STREAM_TYPE)Enum.Parse(typeof(STREAM_TYPE), (string)element.Attribute("stream_type"));
            MediaCenter.GetInstance().AddMediaRequest(media);
        }

        StrgClientMan.GetInstance().RequestHandler = req =>
        {
            Console.WriteLine("{0} sub={1} seq={2} sid={3} protocol={4} param={5} param2={6} {7}",
                req.m_nCommand, req.m_nSubCommand, req.m_nSeqID, req.m_lSessionID, req.m_ProtocolType,
                req.m_nParam, req.m_nParam2, string.Join(" ", req.m_lstData.Select(Format)));
            return 0;
        };
        StrgClientMan.GetInstance().Start(int.Parse(args[1]), int.Parse(args[2]));
        Console.WriteLine("listening: control {0}, media {1}", args[1], args[2]);
        // Blocks the main thread forever, so the host runs until the process is stopped and the
        // return below is never reached.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static Unit MakeUnit(XElement element)
    {
        Unit unit;
        byte[] oid = new byte[10];
        string hex = (string)element.Attribute("oid");
        // The oid attribute needs at least 20 hex digits; each pair fills one byte ("0A1B..."
        // gives 0x0A, 0x1B), a shorter string makes Substring throw, and digits past the twentieth
        // are ignored.
        for (int i = 0; i < oid.Length; i++)
            oid[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

        switch (element.Name.LocalName)
        {
            case "DEVICE": unit = new Device { m_byteOID = oid }; break;
            case "CAMERA": unit = new Camera { m_byteOID = oid, m_nActivationIndex = (int?)element.Attribute("activation_index") ?? 0 }; break;
            case "VIDEO": unit = new Video { m_byteOID = oid }; break;
            case "ALARM_IN": unit = new AlarmIn { m_byteOID = oid }; break;
            case "ALARM_OUT": unit = new AlarmOut { m_byteOID = oid }; break;
            default: throw new FormatException("unknown unit " + element.Name);
        }
        unit.m_nUID = (uint)element.Attribute("uid");
        // A missing parent_uid becomes 0, as a missing activation_index does for cameras.
        unit.m_nParentPID = (uint?)element.Attribute("parent_uid") ?? 0;
        return unit;
    }

    /// <summary>
    /// A payload's public fields and their values: OIDs in hex, other byte arrays (talk audio) as their length.
    /// </summary>
    static string Format(object value)
    {
        if (value == null)
            return "null";
        // byte arrays are tested before IEnumerable so that audio data prints as a length, not as
        // a list of every byte.
        if (value is byte[])
            return ((byte[])value).Length + " bytes";
        // string is tested before IEnumerable, or a string would print as a bracketed list of its
        // characters.
        if (value is string || value is Enum || value is DateTime || value.GetType().IsPrimitive)
            return value.ToString();
        if (value is IEnumerable)
            return "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(Format)) + "]";
        // Any other object prints its type name and fields recursively, and a byte-array field
        // whose name contains OID prints as hex: bytes 0x0A,0xFF give "0AFF".
        return value.GetType().Name + "{" + string.Join(" ", value.GetType().GetFields().Select(f => f.Name + "=" + (f.Name.Contains("OID") && f.GetValue(value) is byte[]
            ? BitConverter.ToString((byte[])f.GetValue(value)).Replace("-", "") : Format(f.GetValue(value))))) + "}";
    }
}
