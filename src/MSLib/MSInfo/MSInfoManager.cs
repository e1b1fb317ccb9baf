/*
 * Gives the program's base folder with a trailing separator, so callers can append file names
 * directly.
 */
using System;
using System.IO;

namespace MSLib.MSInfo
{
    public static class MSInfoManager
    {
        /// <summary>
        /// The program's folder, ending with a separator.
        /// </summary>
        public static string Path
        {
            get
            {
                string strPath = AppDomain.CurrentDomain.BaseDirectory;
                // Appends the separator only when it is missing, so "/app" and "/app/" both give
                // "/app/".
                return strPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? strPath : strPath + System.IO.Path.DirectorySeparatorChar;
            }
        }
    }
}
