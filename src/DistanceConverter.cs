using System;

namespace BelbeRix {
    /// <remarks>Created 09-11-2016</remarks>
    public class DistanceConverter {
        /// <summary>
        /// Convert miles to meters
        /// </summary>
        /// <param name="distanceInMiles">Distance In miles</param>
        /// <returns>Distance in meter</returns>
        public static double ConvertMilesToMeters(double distanceInMiles) {
            // A mile is exactly 1.609344 km. Example: 1 mile gives 1609.344 m.
            return distanceInMiles * 1.609344 * 1000d;
        }

        /// <summary>
        /// Convert meters to miles
        /// </summary>
        /// <param name="meters">Distance in meter</param>
        /// <returns>Distance In miles</returns>
        public static double ConvertMetersToMiles(double meters) {
            // 0.621371192 is rounded, so a round trip drifts slightly. Example: 1609.344 m gives
            // about 0.9999999996 miles.
            return meters / 1000d * 0.621371192;
        }

        /// <summary>
        /// Convert miles to kilometer
        /// </summary>
        /// <param name="distanceInMiles">Distance In miles</param>
        /// <returns>Distance in kilometer</returns>
        public static double ConvertMilesToKilometers(double distanceInMiles) {
            return distanceInMiles * 1.609344;
        }
        /// <summary>
        /// Convert kilometers to miles
        /// </summary>
        /// <param name="kilometers">Distance in kilometer</param>
        /// <returns>Distance In miles</returns>
        public static double ConvertKilometersToMiles(double kilometers) {
            // Example: 100 gives 62.1371192 miles.
            return kilometers * 0.621371192;
        }
        /// <summary>
        /// Convert yard to meters
        /// </summary>
        /// <param name="yard">Distance in yard</param>
        /// <returns>Distance In meters</returns>
        public static double ConvertYardToMeters(double yard) {
            // A yard is exactly 0.9144 m. Example: 100 yards gives 91.44 m.
            return yard * 0.9144;
        }
    }
}
