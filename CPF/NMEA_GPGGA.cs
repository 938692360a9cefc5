/*
 * Holds GPS fields as static NMEA value objects shared across the program, and computes distance
 * and bearing between two latitude/longitude points given in degrees. The fields are null until
 * Initialize creates them, so readers must run after it.
 */
using System;
using Microsoft.SPOT;

namespace CPF
{
    public static class GPS
    {
        public static NMEA_Location Location = null;
        public static NMEA_Date Date = null;
        public static NMEA_Time Time = null;
        
        public static NMEA_Speed Speed = null;
        public static NMEA_Course Course = null;
        public static NMEA_Altitude Altitude = null;
        public static NMEA_Integer Satellites = null;
        public static NMEA_Decimal Hdop = null;

        public static void Initialize()
        {
            Location = new NMEA_Location();
            Date = new NMEA_Date();
            Time = new NMEA_Time();
            
            Speed = new NMEA_Speed();
            Course = new NMEA_Course();
            Altitude = new NMEA_Altitude();
            Satellites = new NMEA_Integer();
            Hdop = new NMEA_Decimal();
        }

        /// <summary>
        /// Uses the atan2 form of the great-circle central angle and multiplies it by 6372795.
        /// Example: (0,0) to (0,1) gives an angle of 0.017453 and a result of about 111226.
        /// </summary>
        public static double DistanceBetween(double lat1, double long1, double lat2, double long2)
        {
            double delta = Math.ToRadians(long1 - long2);
            double sdlong = Math.Sin(delta);
            double cdlong = Math.Cos(delta);
            lat1 = Math.ToRadians(lat1);
            lat2 = Math.ToRadians(lat2);
            double slat1 = Math.Sin(lat1);
            double clat1 = Math.Cos(lat1);
            double slat2 = Math.Sin(lat2);
            double clat2 = Math.Cos(lat2);
            delta = (clat1 * slat2) - (slat1 * clat2 * cdlong);
            delta = Math.Square(delta);
            delta += Math.Square(clat2 * sdlong);
            delta = Math.Sqrt(delta);
            double denom = (slat1 * slat2) + (clat1 * clat2 * cdlong);
            delta = Math.Atan2(delta, denom);
            return delta * 6372795;
        }
            
        /// <summary>
        /// Returns the initial bearing in degrees clockwise from north. atan2's result is wrapped
        /// into 0 to 360: from (0,1) to (0,0) it gives -π/2, plus 2π, so 270; from (0,0) to (0,1)
        /// it gives 90.
        /// </summary>
        public static double CourseTo(double lat1, double long1, double lat2, double long2)
        {
            double dlon = Math.ToRadians(long2 - long1);
            lat1 = Math.ToRadians(lat1);
            lat2 = Math.ToRadians(lat2);
            double a1 = Math.Sin(dlon) * Math.Cos(lat2);
            double a2 = Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dlon);
            a2 = Math.Cos(lat1) * Math.Sin(lat2) - a2;
            a2 = Math.Atan2(a1, a2);
            if (a2 < 0.0)
            {
                a2 += Math.PI * 2;
            }
            return Math.ToDegrees(a2);
        }
    }
}
