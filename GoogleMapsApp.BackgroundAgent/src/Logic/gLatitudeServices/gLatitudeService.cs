/*
 * Posts the account's credentials, the app instance and, if asked, the phone's position to the
 * Latitude service on a background task. It parses the answer into the account's position and its
 * friends, then raises LatitudeInfoUpdated with that result or with the caught exception.
 * BeginRefreshLatitudeInfo returns at once, and handlers run on a thread-pool thread rather than
 * the caller's.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GoogleMapsApp.Common;
using GoogleMapsApp.Common.Helpers;
using GoogleMapsApp.Logic.gLatitudeServices.Entities;

namespace GoogleMapsApp.Logic.gLatitudeServices
{
    public class LatitudeInfoUpdatedEventArgs : EventArgs
    {
        public GeoCoordinate UpdatedToLocation { get; set; }
        public FriendInfo[] FriendList { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Client of the Latitude service at the setting GoogleLatitudeServiceUrl. A report is a form post; the answer is a
    /// "name\tlatitude\tlongitude" line for the account, then one for each friend.
    /// </summary>
    public class gLatitudeService
    {
        private static readonly HttpClient Http = new HttpClient();

        public static string UserName { get; set; }
        public static string Password { get; set; }

        public event EventHandler<LatitudeInfoUpdatedEventArgs> LatitudeInfoUpdated;

        public void BeginRefreshLatitudeInfo(GeoCoordinate location, bool updateLocation)
        {
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "user", UserName },
                { "password", Password },
                { "instance", ServiceHelper.ApplicationInstance.ToString() }
            };
            // Without updateLocation only a query is sent, and location is never read, so it may
            // be null then.
            if (updateLocation)
            {
                // The invariant culture keeps the decimal point a dot, so 55.754 is never sent as
                // 55,754.
                form["latitude"] = location.Latitude.ToString(CultureInfo.InvariantCulture);
                form["longitude"] = location.Longitude.ToString(CultureInfo.InvariantCulture);
            }
            // Read on the caller's thread before the task starts; a missing setting gives null.
            string address = AppSettingsProvider.Get<string>("GoogleLatitudeServiceUrl", null);
            Task.Run(async () =>
            {
                LatitudeInfoUpdatedEventArgs args = new LatitudeInfoUpdatedEventArgs();
                try
                {
                    HttpResponseMessage response = await Http.PostAsync(address, new FormUrlEncodedContent(form));
                    string[][] lines = (await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t')).ToArray();
                    // Every line after the first is a friend; an empty answer leaves FriendList
                    // empty and makes lines[0] throw, so Error is set while UpdatedToLocation
                    // stays null.
                    args.FriendList = lines.Skip(1).Select(line => new FriendInfo { Name = line[0], Location = ToCoordinate(line) }).ToArray();
                    args.UpdatedToLocation = ToCoordinate(lines[0]);
                }
                catch (Exception e)
                {
                    args.Error = e;
                }
                // Handlers get either Error or the parsed fields; with no subscriber the result is
                // dropped.
                if (LatitudeInfoUpdated != null)
                    LatitudeInfoUpdated(this, args);
            });
        }

        /// <summary>
        /// Fields 1 and 2 are the latitude and longitude in invariant form; a line with fewer than
        /// three fields throws here and ends up in Error.
        /// </summary>
        private static GeoCoordinate ToCoordinate(string[] line)
        {
            return new GeoCoordinate(double.Parse(line[1], CultureInfo.InvariantCulture), double.Parse(line[2], CultureInfo.InvariantCulture));
        }
    }
}
