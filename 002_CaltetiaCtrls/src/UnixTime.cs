using System;

namespace CaltetiaCtrls
{
    public static class UnixTime
    {
        //基準時間を作成する
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        //日本時間
        private static readonly int JstOffSec = 9 * 3600;

        //Unix時間をDateTimeに変換する
        public static DateTime FromUnixTime(int unixTime)
        {
            // The JST offset is added to the seconds, so the result is Japan wall-clock time, for
            // example 0 gives 1970-01-01 09:00. Its Kind is Unspecified, not Utc, so GetUnixTime
            // on a JST machine gives the same Unix time back.
            return DateTime.SpecifyKind(UnixEpoch.AddSeconds(unixTime + JstOffSec), DateTimeKind.Unspecified);
        }
        public static DateTime FromUnixTime(string strTime)
        {
            // Throws on text that is not a whole number within int range.
            int unixTime = int.Parse(strTime);
            return DateTime.SpecifyKind(UnixEpoch.AddSeconds(unixTime + JstOffSec), DateTimeKind.Unspecified);
        }

        // DateTime to Unix Time
        public static int GetUnixTime(DateTime Time)
        {
            // A value whose Kind is Unspecified is taken to be local time here; a value whose Kind
            // is Utc is left unchanged.
            Time = Time.ToUniversalTime();
            // The cast to int keeps only values up to 2147483647 seconds, which is in January
            // 2038.
            return (int)(Time - UnixEpoch).TotalSeconds;
        }

        // Now
        public static int Now()
        {
            // Real Unix time, the same as GetUnixTime(DateTime.Now) in any zone.
            return (int)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }
    }
}
