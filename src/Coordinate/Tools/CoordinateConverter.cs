/*
 * Converts between ENU offsets in metres and latitude, longitude and altitude in degrees and
 * metres. It treats the earth as a sphere of equatorial radius and scales east offsets by the
 * cosine of the reference latitude. The two methods invert each other for the same reference.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;

namespace Norvilin.Robobase.Component.Coordinate.Tools
{
    public static class CoordinateConverter
    {
        private const double M_PI = 3.14159265358979323846;
        private const double DEG_TO_RAD = 0.01745329251994329576;
        private const double EQUATOR_RADIUS = 6378137.0;

        public static Wgs84 EnuToWgs84(Enu enu, Wgs84 origin)
        {
            // 纬度转换为弧度
            double latRad = origin.Latitude * DEG_TO_RAD;

            double r = EQUATOR_RADIUS;

            // 转换 enu 为 wgs84 （米单位）
            var latY = 1 / r * enu.N;
            // Example: at reference latitude 60°, the cosine is 0.5, so E = 111.32 m becomes about
            // 0.002° of longitude, while N = 111.32 m gives about 0.001° of latitude.
            var lonX = 1 / (r * Math.Cos(latRad)) * enu.E;
            var height = enu.U;

            latY = latY / DEG_TO_RAD + origin.Latitude;
            lonX = lonX / DEG_TO_RAD + origin.Longitude;
            height += origin.Altitude;

            return new Wgs84
            {
                Latitude = latY,
                Longitude = lonX,
                Altitude = height
            };
        }

        public static Enu Wgs84ToEnu(Wgs84 pos, Wgs84 refer)
        {
            // 经纬度转换为弧度
            var originLatRad = refer.Latitude * DEG_TO_RAD;
            var originLonRad = refer.Longitude * DEG_TO_RAD;

            // 当前经纬度转换为弧度
            var locLatRad = pos.Latitude * DEG_TO_RAD;
            var locLonRad = pos.Longitude * DEG_TO_RAD;

            // 经纬度的差值
            var latDiff = locLatRad - originLatRad;
            var lonDiff = locLonRad - originLonRad;

            // 高度的差值
            var heightDiff = pos.Altitude - refer.Altitude;

            // The cosine uses the reference latitude, as EnuToWgs84 does, so a round trip returns
            // the original offsets up to rounding.
            double r = EQUATOR_RADIUS;

            // ENU
            var enu = new Enu
            {
                E = r * Math.Cos(originLatRad) * lonDiff,
                N = r * latDiff,
                U = heightDiff
            };
            return enu;
        }
    }
}
