using System;
using System.Data;

namespace MqUtilsNET
{
    /// <summary>
    /// Reading values of any kind as the web app does: text that is not a number reads as 0 (a project's name in
    /// place of its ID, for one).
    /// </summary>
    public static class ValueExtensions
    {
        /// <summary>The value as an int; 0 for null, DBNull and text that is not a number.</summary>
        public static int IfNullL(this object oValue)
        {
            string s = oValue as string;
            return s != null && !MqCenUtils.IsNumeric(s) ? 0 : MqCenUtils.IfNullL(s == null ? oValue : Convert.ToDouble(s, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The value as text; "" for null and DBNull.</summary>
        public static string IfNull(this object oValue)
        {
            return MqCenUtils.IfNull(oValue);
        }

        public static bool IsNumeric(this string s)
        {
            return MqCenUtils.IsNumeric(s);
        }

        /// <summary>The row's value of the column as an int; 0 for DBNull or a missing column.</summary>
        public static int GetL(this DataRow oRow, string sColumn)
        {
            return VNDBUtils.VNDataRow.ColumnExists(oRow, sColumn) ? MqCenUtils.IfNullL(oRow[sColumn]) : 0;
        }
    }

    public static class GeoUtilities
    {
        private const double EARTH_RADIUS_KM = 6371.0;

        /// <summary>The great-circle distance in km between two points given in degrees (haversine formula).</summary>
        public static double CalculateDistanceKm(decimal dLat1, decimal dLon1, decimal dLat2, decimal dLon2)
        {
            double dPhi1 = Radians(dLat1), dPhi2 = Radians(dLat2);
            double dSinLat = Math.Sin((dPhi2 - dPhi1) / 2), dSinLon = Math.Sin((Radians(dLon2) - Radians(dLon1)) / 2);
            double dA = dSinLat * dSinLat + Math.Cos(dPhi1) * Math.Cos(dPhi2) * dSinLon * dSinLon;
            return 2 * EARTH_RADIUS_KM * Math.Asin(Math.Min(1, Math.Sqrt(dA)));
        }

        private static double Radians(decimal dDegrees)
        {
            return (double)dDegrees * Math.PI / 180;
        }
    }
}
