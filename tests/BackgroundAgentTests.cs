/*
 * Tests a background agent by running it once per call against a local Latitude server that every
 * test shares, and checking its console log and stored settings. The server listens on a loopback
 * port that FreePort picks. The constructor clears the isolated storage settings and sends console
 * output into a buffer, and Dispose restores the console. Configure writes the account settings,
 * and Run sets the device position, empties the buffer, runs the agent and returns what it logged.
 */
using System.Device.Location;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using GoogleMapsApp.BackgroundAgent;
using GoogleMapsApp.Common;
using LatitudeService;
using Microsoft.Phone.Scheduler;
using Xunit;

public class BackgroundAgentTests : IDisposable
{
    /// <summary>
    /// Static, so every test talks to the same server, and users reported in one run stay visible
    /// in later runs.
    /// </summary>
    private static readonly LatitudeServer Service = new LatitudeServer(FreePort());
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();

    public BackgroundAgentTests()
    {
        // Clearing here means no stored position or timestamp carries over from another test.
        IsolatedStorageSettings.ApplicationSettings.Clear();
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    private static int FreePort()
    {
        // Port 0 makes the operating system choose an unused port, which is read back before the
        // listener stops.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // What the maps app writes.
    private static void Configure(string user, string password, string address = null)
    {
        AppSettingsProvider.Set("ApplicationInstance", Guid.NewGuid());
        AppSettingsProvider.Set("GoogleLatitudeUsername", user);
        AppSettingsProvider.Set("GoogleLatitudePass", password);
        AppSettingsProvider.Set("GoogleLatitudeServiceUrl", address ?? Service.Address);
    }

    // The phone at a position, then one run as the scheduler does it; returns the run's log.
    private string Run(double latitude, double longitude)
    {
        GeoCoordinateWatcher.DeviceLocation = new GeoCoordinate(latitude, longitude);
        // Without this, the returned text would also hold earlier runs' output.
        log.GetStringBuilder().Clear();
        Assert.True(new gMapsBackgroundAgent().Run(new ScheduledTask()));
        return log.ToString();
    }

    private static GeoCoordinate Previous
    {
        get { return AppSettingsProvider.Get<GeoCoordinate>("PreviousLatitudePosition", null); }
    }

    [Fact]
    public void RunWithoutApplicationInstanceOnlyCompletes()
    {
        string text = Run(1, 1);
        Assert.Contains("OnInvoke called, last time: ", text);
        Assert.Contains("NotifyComplete", text);
        Assert.DoesNotContain("LastLocation", text);
    }

    [Fact]
    public void ReportsPosition()
    {
        Configure("report", "pw");
        string text = Run(40.5, 20.25);
        Assert.Contains("Updated location to: ", text);
        Assert.Matches(@"used \d+\.\d\d MB", text);
        Assert.Equal(new[] { 40.5, 20.25 }, new[] { Previous.Latitude, Previous.Longitude });
        Assert.NotNull(AppSettingsProvider.Get<DateTime?>("PreviousLatitudeUpdateTimestamp", null));
    }

    [Fact]
    public void SkipsReportUnlessMovedOrLate()
    {
        Configure("skip", "pw");
        Run(40.5, 20.25);
        // A move of 0.0001° of latitude is about 11 m, so the agent skips the report.
        string text = Run(40.5001, 20.25);
        Assert.Contains("wasn't significantly changed", text);
        Assert.DoesNotContain("Updated location", text);
        // With the last update 130 minutes old, the same position is reported again.
        AppSettingsProvider.Set("PreviousLatitudeUpdateTimestamp", DateTime.Now.AddMinutes(-130));
        Assert.Contains("Updated location to: ", Run(40.5001, 20.25));
        // From 40.5001 to 40.502 is 0.0019°, about 211 m, so this run reports.
        Assert.Contains("Updated location to: ", Run(40.502, 20.25));
    }

    [Fact]
    public void AlertsFriendsNearby()
    {
        Configure("friend", "pw");
        Run(-30, 150);
        // Only the local settings are cleared, so the server still holds friend's position.
        IsolatedStorageSettings.ApplicationSettings.Clear();
        Configure("me", "pw");
        // A gap of 0.003° of latitude is about 334 m, matching the toast.
        string text = Run(-30.003, 150);
        Assert.Contains("Toast: friend: is 334 meters away", text);
        Assert.Contains("Friends nearby detected: 1", text);
    }

    [Fact]
    public void GuardsStopBeforeLocationWork()
    {
        Configure("guard", "pw");
        AppSettingsProvider.Set("GoogleLatitudeEnabled", false);
        Assert.DoesNotContain("LastLocation", Run(1, 1));
        AppSettingsProvider.Set("GoogleLatitudeEnabled", true);
        AppSettingsProvider.Set("GoogleLatitudePass", " ");
        Assert.DoesNotContain("LastLocation", Run(1, 1));
        Configure("guard", "pw");
        AppSettingsProvider.Set("GpsEnabled", false);
        // With GPS off, the run still reaches the location step but finds no position.
        Assert.Contains("LastLocation: null", Run(1, 1));
    }

    [Fact]
    public void FailedReportKeepsPreviousPosition()
    {
        Configure("refused", "right");
        Run(10, 10);
        AppSettingsProvider.Set("GoogleLatitudePass", "wrong");
        Assert.Contains("Location update error", Run(11, 11));
        Assert.Equal(10, Previous.Latitude);
        // A fresh free port has no listener, so this report cannot connect.
        Configure("refused", "right", "http://127.0.0.1:" + FreePort() + "/");
        Assert.Contains("Location update error", Run(12, 12));
        Assert.Equal(10, Previous.Latitude);
    }
}
