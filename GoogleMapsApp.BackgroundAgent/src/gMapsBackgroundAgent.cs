/*
 * Runs as a scheduled phone agent that reads the current GPS position, pushes it through
 * gLatitudeService, and checks the returned friend list for friends nearby. It does this only when
 * an application instance id and latitude credentials are stored. OnInvoke gates on the instance
 * id and then calls NotifyComplete. UpdateLatitudeLocation throttles by distance and time, and
 * Update blocks until the service callback fires or 20 seconds pass. The last pushed position and
 * timestamp are kept in app settings and read back on the next run.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Phone.Scheduler;
using System.Device.Location;
using System.Threading;
using GoogleMapsApp.Logic.gLatitudeServices;
using GoogleMapsApp.Common;
using GoogleMapsApp.Common.Helpers;
using GoogleMapsApp.Common.Logic;
using GoogleMapsApp.Logic.gLatitudeServices.Entities;
using Microsoft.Phone.Info;

namespace GoogleMapsApp.BackgroundAgent
{
    public class gMapsBackgroundAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Distance threshold in meters, since GeoCoordinate.GetDistanceTo returns meters.
        /// </summary>
        private const int MinDistanceDiffToUpdate = 100;
        /// <summary>
        /// Compared against TotalMinutes, so 120 means two hours.
        /// </summary>
        private const int MinTimeSpanDiffToUpdate = 120;

        /// <summary>
        /// Static and shared by every agent instance in the process, so the unhandled-exception
        /// handler is attached once rather than on each construction.
        /// </summary>
        private static volatile bool _classInitialized;

        public gMapsBackgroundAgent()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // Subscribe to the managed exception handler
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                });
            }
        }

        /// <remarks>
        /// An unhandled exception has occurred; break into the debugger
        /// </remarks>
        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With no debugger attached the handler does nothing and leaves the exception
            // unhandled.
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// Agent that runs a scheduled task
        /// </summary>
        /// <param name="task">
        /// The invoked task
        /// </param>
        /// <remarks>
        /// This method is called when a periodic or resource intensive task is invoked
        /// </remarks>
        protected override void OnInvoke(ScheduledTask task)
        {
            BackgroundAgentLogger.Log("OnInvoke called, last time: {0}, last reason: {1}", task.LastScheduledTime, task.LastExitReason);
            Guid? appInstanceId = AppSettingsProvider.Get("ApplicationInstance", Guid.Empty);
            // When the stored id equals Guid.Empty, no update runs and the agent just reports
            // completion.
            if (appInstanceId != Guid.Empty)
            {
                ServiceHelper.ApplicationInstance = appInstanceId;
                UpdateLatitudeLocation();
            }
            BackgroundAgentLogger.Log("NotifyComplete");
            // Tells the scheduler this run is finished; it is reached whether or not an update
            // ran, because UpdateLatitudeLocation catches its own exceptions.
            NotifyComplete();
        }

        private static void UpdateLatitudeLocation()
        {
            // Every exception in the update path is caught and discarded, so a failure ends the
            // run without logging.
            try
            {
                bool latitudeEnabled = AppSettingsProvider.Get("GoogleLatitudeEnabled", true);
                bool gpsEnabled = AppSettingsProvider.Get("GpsEnabled", true);
                GeoCoordinate previousLocation = AppSettingsProvider.Get("PreviousLatitudePosition", (GeoCoordinate)null);
                DateTime? previousTimeUpdate = AppSettingsProvider.Get<DateTime?>("PreviousLatitudeUpdateTimestamp", null);
                // The credentials go into static properties, so the new service instance created
                // in Update uses them.
                gLatitudeService.UserName = AppSettingsProvider.Get<string>("GoogleLatitudeUsername", null); 
                gLatitudeService.Password = AppSettingsProvider.Get<string>("GoogleLatitudePass", null);

                if (!latitudeEnabled || string.IsNullOrWhiteSpace(gLatitudeService.UserName) || string.IsNullOrWhiteSpace(gLatitudeService.Password))
                    return;

                // Returns null when GPS is disabled, which leads to the "LastLocation: null"
                // branch.
                GeoCoordinate lastLocation = GetLastLocation(gpsEnabled);

                // здесь нужно определить, а нужно ли обновлять - возможно расстояние до предыдущего вызова не велико и можно пропустить обновление
                if (lastLocation != null && !lastLocation.IsUnknown)
                {
                    // MaxValue sentinels stand for "no previous update". They make the skip test
                    // below false, so an update is forced on the first run or when the stored
                    // record is incomplete.
                    double distanceToPrevious = double.MaxValue;
                    TimeSpan timespanToPrevious = TimeSpan.MaxValue;
                    if (previousTimeUpdate != null && previousLocation != null && !previousLocation.IsUnknown)
                    {
                        distanceToPrevious = previousLocation.GetDistanceTo(lastLocation);
                        timespanToPrevious = DateTime.Now - previousTimeUpdate.Value;
                    }
                    // Skips only when both limits hold. For example, 80 m after 30 minutes skips,
                    // 80 m after 150 minutes updates, and 500 m after 10 minutes updates.
                    if (distanceToPrevious <= MinDistanceDiffToUpdate && timespanToPrevious.TotalMinutes <= MinTimeSpanDiffToUpdate)
                    {
                        BackgroundAgentLogger.Log("Distance ({0:0.00} meters ) wasn't significantly changed for {1:0.00} minutes. Finishing task...", distanceToPrevious, timespanToPrevious.TotalMinutes);
                    } else
                    {
                        BackgroundAgentLogger.Log("LastLocation: {0},{1}. Distance to previous: {2:0.00}. Time to previous: {3:0.00}", lastLocation.Latitude, lastLocation.Longitude, distanceToPrevious == double.MaxValue ? "Undefined" : distanceToPrevious.ToString(), timespanToPrevious == TimeSpan.MaxValue ? "Undefined" : timespanToPrevious.ToString());
                        FriendInfo[] friendList = Update(lastLocation);
                        if (friendList != null && friendList.Length > 0)
                        {
                            BackgroundAgentLogger.Log("FriendsList: {0} items", friendList.Length);

                            GC.Collect();
                            // Reached only when the service returned a non-empty friend list.
                            int detectedFriends = LatitudeNearbyAlert.CheckNearbyFriends(lastLocation, friendList);
                            BackgroundAgentLogger.Log("Friends nearby detected: {0}", detectedFriends);
                        }
                    }
                } else
                {
                    BackgroundAgentLogger.LogString("LastLocation: null");
                }

                BackgroundAgentLogger.Log("used {0:0.00} MB", DeviceStatus.ApplicationCurrentMemoryUsage / 1024.0 / 1024.0);
            } catch (Exception)
            {
                
            }
        }

        private static GeoCoordinate GetLastLocation(bool gpsEnabled)
        {
            GeoCoordinate location = null;
            if (gpsEnabled)
            {
                GeoLocationProvider gps = new GeoLocationProvider();
                location = gps.GetCurrentUserLocationSync(default(int));
            }
            return location;
        }

        private static FriendInfo[] Update(GeoCoordinate lastLocation)
        {
            var waitHandle = new AutoResetEvent(false);
            FriendInfo[] friendList = null;
            gLatitudeService service = new gLatitudeService();
            Exception error = null;
            // Persists the new position and a local-time stamp only when the service reports one.
            // Those values feed the throttle check on the next invocation, and the stamp matches
            // the DateTime.Now used there.
            service.LatitudeInfoUpdated += (s, e) =>
            {
                if (e.UpdatedToLocation != null)
                {
                    AppSettingsProvider.Set<GeoCoordinate>("PreviousLatitudePosition", e.UpdatedToLocation);
                    AppSettingsProvider.Set<DateTime>("PreviousLatitudeUpdateTimestamp", DateTime.Now);
                    AppSettingsProvider.Save();
                }
                error = e.Error;
                friendList = e.FriendList;
                waitHandle.Set();
            };
            service.BeginRefreshLatitudeInfo(lastLocation, true);
            // Waits at most 20 seconds; a timeout is logged as an error and friendList may still
            // be null.
            if (!waitHandle.WaitOne(20000)) error = new TimeoutException();
            // The error is null only when the callback fired within the wait and reported no
            // error; a timeout replaces any earlier value.
            if (error == null)
            {
                BackgroundAgentLogger.Log("Updated location to: {0},{1} at {2}", lastLocation.Latitude, lastLocation.Longitude, DateTime.Now);
            }
            else
            {
                BackgroundAgentLogger.Log("Location update error\r\n{0}", error);
            }
            // May be null after a timeout or an error; the caller checks for null and for an empty
            // array.
            return friendList;
        }

    }
}
