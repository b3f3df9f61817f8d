using System;
using log4net;
using System.Security.Cryptography;
using System.Text;

namespace BelbeRix {
    /**
     *Util class that assists with common date checking and dictionary checking.
     */
    public static class utils {
        /**
         * Get the milliseconds since the epoch.
         *
         * @return Returns the number of milliseconds between now and
         *         Jan. 1, 1970 This value may change at any time in the
         *         system life.
         */
        public static double CurrentMillis {
            // Returns fractional milliseconds as a double and follows the system clock, so values
            // can jump backward.
            get {
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return (DateTime.UtcNow - epoch).TotalMilliseconds;
            }
        }

        public static byte[] GetBytes(string str) {
            return new UTF8Encoding().GetBytes(str);
        }

        public static string Base64Encode(string plainText) {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Encode(byte[] data) {
            return Convert.ToBase64String(data);
        }

        public static string Base64Decode(string base64EncodedData) {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// The result has Kind Utc. Example: 86400000 gives exactly one day after the epoch.
        /// </summary>
        public static DateTime FromMilliseconds(long milliSec) {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.Add(TimeSpan.FromMilliseconds(milliSec));
        }

        public static long ToMilliseconds(DateTime dateTime) {
            try {
                // Local times are converted to UTC first. Utc and Unspecified times are taken as
                // UTC as they stand.
                if (dateTime.Kind == DateTimeKind.Local) {
                    var answer = TimeZoneInfo.ConvertTimeToUtc(dateTime) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    return (long) answer.TotalMilliseconds;
                }

                var sinceEpoch = dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return (long) sinceEpoch.TotalMilliseconds;
            } catch (Exception e) {
                LogManager.GetLogger(typeof(utils)).Error("Unable to process date? " + dateTime, e);
                var answer = dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return (long) answer.TotalMilliseconds;
            }
        }

        /**
         * Convert the date of a given day to midnight UTC.
         *
         * @param date
         * @return
         */
        public static DateTime MakeMidnight(DateTime date) {
            // Unspecified counts as local here, and the day is taken after the shift. Example:
            // 01:00 local at UTC+2 is 23:00 UTC, giving midnight of the previous day.
            if (date.Kind != DateTimeKind.Utc) {
                date = date.ToUniversalTime();
            }
            
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        }

        /**
         * Convert the date of a given day to midnight local.
         *
         * @param date
         * @return
         */
        public static DateTime MakeMidnightLocal(DateTime date) {
            // Unspecified counts as UTC here, so the local day may differ from the given date
            // fields.
            if (date.Kind != DateTimeKind.Local) {
                date = date.ToLocalTime();
            }
            
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Local);
        }

        /**
         * Convert the date of a given day to midnight UTC.
         *
         * @param date
         * @return
         */
        public static DateTime MakeMidnightNoConversion(DateTime date) {
            // Keeps the date fields as given and only labels them UTC, with no time zone shift.
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
