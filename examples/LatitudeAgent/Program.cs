// The phone's scheduler running the maps app's background agent, against one Latitude stand-in:
// a friend's phone reports first, then this phone near the friend, a few meters on, and far away.
using System;
using System.Device.Location;
using System.IO.IsolatedStorage;
using GoogleMapsApp.BackgroundAgent;
using GoogleMapsApp.Common;
using LatitudeService;
using Microsoft.Phone.Scheduler;

public static class Program
{
    private const int Port = 5080;

    public static void Main()
    {
        using (LatitudeServer service = new LatitudeServer(Port))
        {
            Console.WriteLine("== The friend's phone");
            Run(service, new ScheduledTask(), "friend@example.com", "friend-pass", 55.7520, 37.6175);
            IsolatedStorageSettings.ApplicationSettings.Clear();
            ScheduledTask task = new ScheduledTask();
            Console.WriteLine("== This phone, near the friend");
            Run(service, task, "me@example.com", "my-pass", 55.7540, 37.6175);
            Console.WriteLine("== This phone, a few meters on");
            Run(service, task, "me@example.com", "my-pass", 55.7540, 37.6177);
            Console.WriteLine("== This phone, far away");
            Run(service, task, "me@example.com", "my-pass", 59.9343, 30.3351);
        }
    }

    // What the maps app writes, the phone's position, then one run as the scheduler does it.
    private static void Run(LatitudeServer service, ScheduledTask task, string user, string password, double latitude, double longitude)
    {
        AppSettingsProvider.Set("ApplicationInstance", AppSettingsProvider.Get("ApplicationInstance", Guid.NewGuid()));
        AppSettingsProvider.Set("GoogleLatitudeUsername", user);
        AppSettingsProvider.Set("GoogleLatitudePass", password);
        AppSettingsProvider.Set("GoogleLatitudeServiceUrl", service.Address);
        AppSettingsProvider.Save();
        GeoCoordinateWatcher.DeviceLocation = new GeoCoordinate(latitude, longitude);
        Console.WriteLine("Completed: " + new gMapsBackgroundAgent().Run(task));
    }
}
