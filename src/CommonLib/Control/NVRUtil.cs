using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonLib.Control
{
    public static class NVRUtil
    {
        public static void OutputDebugString(string strMessage)
        {
            Console.Error.WriteLine(strMessage);
        }

        public static void OutputDebugString(int nLevel, object sender, string strMessage)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", nLevel, sender.GetType().Name, strMessage);
        }

        public static void OutputDebugString(int nLevel, object sender, StackFrame frame, string strMessage)
        {
            Console.Error.WriteLine("[{0}] {1}.{2}: {3}", nLevel, sender.GetType().Name, frame.GetMethod().Name, strMessage);
        }

        /// <summary>
        /// Reads the NUL-terminated C string at pChar.
        /// </summary>
        public static unsafe void ConvertCharToString(sbyte* pChar, ref string strValue)
        {
            strValue = Marshal.PtrToStringAnsi((IntPtr)pChar);
        }

        /// <summary>
        /// time_t seconds since 1970-01-01 UTC, returned as a DateTime of the given kind.
        /// </summary>
        public static DateTime ConvertTimeTToDateTime(int nTime, DateTimeKind kind)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(nTime);
            return (kind == DateTimeKind.Local) ? dt.ToLocalTime() : DateTime.SpecifyKind(dt, kind);
        }

        /// <summary>
        /// The part of a path after its last \ or /.
        /// </summary>
        public static string ExtractFileName(string strPath)
        {
            return strPath.Substring(strPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// Two upper-case hex digits a byte.
        /// </summary>
        public static void ConvertbyteOIDTostrOID(ref string strOID, byte[] btOID)
        {
            StringBuilder sb = new StringBuilder(btOID.Length * 2);
            foreach (byte bt in btOID)
                sb.Append(bt.ToString("X2"));
            strOID = sb.ToString();
        }
    }
}
