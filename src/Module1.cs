using System;
using System.Runtime.InteropServices;

namespace DllStrgClientMan
{
    /// <summary>
    /// The C runtime's time zone globals: __timezone is the local zone's seconds west of UTC and
    /// __daylight is 1 where the zone has daylight saving time. Both live at fixed addresses that
    /// _tzset refreshes.
    /// </summary>
    public static unsafe class Module1
    {
        private static readonly int* m_pTimezone = (int*)Marshal.AllocHGlobal(sizeof(int));
        private static readonly int* m_pDaylight = (int*)Marshal.AllocHGlobal(sizeof(int));

        static Module1()
        {
            _tzset();
        }

        public static void _tzset()
        {
            TimeZoneInfo.ClearCachedData();
            TimeZoneInfo tz = TimeZoneInfo.Local;
            *m_pTimezone = -(int)tz.BaseUtcOffset.TotalSeconds;
            *m_pDaylight = tz.SupportsDaylightSavingTime ? 1 : 0;
        }

        public static int* __timezone()
        {
            return m_pTimezone;
        }

        public static int* __daylight()
        {
            return m_pDaylight;
        }
    }
}
