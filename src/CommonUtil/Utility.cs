namespace CommonUtil
{
    public static class Utility
    {
        public static string NiwFormat(string strFormat, params object[] args)
        {
            return string.Format(strFormat, args);
        }
    }

    public static class Win32API
    {
        /// <summary>
        /// Milliseconds from tStart to tEnd on the uint tick clock, across its wrap-around.
        /// </summary>
        public static uint GetTickDiff(uint tStart, uint tEnd)
        {
            return unchecked(tEnd - tStart);
        }
    }
}
