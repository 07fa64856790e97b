using System;

namespace TDLoc
{
    static class Module1
    {
        /// <summary>
        /// Distance in meters between two positions given in degrees, by Hubeny's formula on the
        /// WGS84 ellipsoid.
        /// </summary>
        public static double calcDistHubeny(double dLat1, double dLng1, double dLat2, double dLng2)
        {
            const double dA = 6378137.0;                // semi-major axis
            const double dE2 = 0.00669437999019758;     // first eccentricity squared
            double dRad = Math.PI / 180.0;

            double dDy = (dLat1 - dLat2) * dRad;
            double dDx = (dLng1 - dLng2) * dRad;
            double dMy = (dLat1 + dLat2) / 2.0 * dRad;

            double dW = Math.Sqrt(1.0 - dE2 * Math.Sin(dMy) * Math.Sin(dMy));
            double dM = dA * (1.0 - dE2) / (dW * dW * dW);  // meridian radius of curvature
            double dN = dA / dW;                            // prime vertical radius of curvature

            return Math.Sqrt((dDy * dM) * (dDy * dM) + (dDx * dN * Math.Cos(dMy)) * (dDx * dN * Math.Cos(dMy)));
        }
    }
}
