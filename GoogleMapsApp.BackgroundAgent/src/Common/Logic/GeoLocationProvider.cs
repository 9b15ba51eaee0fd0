using System;
using System.Device.Location;

namespace GoogleMapsApp.Common.Logic
{
    public class GeoLocationProvider
    {
        private const int DefaultTimeout = 10000;

        /// <summary>
        /// Waits for the phone's position, at most timeout milliseconds (DefaultTimeout when 0); null when none came.
        /// </summary>
        public GeoCoordinate GetCurrentUserLocationSync(int timeout)
        {
            GeoCoordinateWatcher watcher = new GeoCoordinateWatcher();
            try
            {
                return watcher.TryStart(true, TimeSpan.FromMilliseconds(timeout > 0 ? timeout : DefaultTimeout)) ? watcher.Position.Location : null;
            }
            finally
            {
                watcher.Stop();
            }
        }
    }
}
