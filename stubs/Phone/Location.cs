// Stand-in for the phone's location platform (System.Device.Location): coordinates and the GPS.
using System;
using System.Threading;

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        private const double EarthRadius = 6371000;

        public static readonly GeoCoordinate Unknown = new GeoCoordinate(double.NaN, double.NaN);

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }

        // Great-circle distance in meters (haversine).
        public double GetDistanceTo(GeoCoordinate other)
        {
            double dLat = ToRadians(other.Latitude - Latitude), dLon = ToRadians(other.Longitude - Longitude);
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(ToRadians(Latitude)) * Math.Cos(ToRadians(other.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; private set; }
    }

    // The phone's GPS: its fix is the position that the host's part sets, as the emulator's
    // location tool does; null while there is none.
    public class GeoCoordinateWatcher
    {
        public static GeoCoordinate DeviceLocation { get; set; }

        public GeoPosition<GeoCoordinate> Position { get; private set; } = new GeoPosition<GeoCoordinate>(GeoCoordinate.Unknown);

        // Waits for a fix; true when one came in time.
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            bool hasFix = SpinWait.SpinUntil(() => DeviceLocation != null, timeout);
            if (hasFix)
                Position = new GeoPosition<GeoCoordinate>(DeviceLocation);
            return hasFix;
        }

        public void Stop()
        {
        }
    }
}
