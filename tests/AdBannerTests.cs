/*
 * xUnit tests for the TorveVia ad banner, driven through its WebBrowser and Rectangle parts. Each
 * test places a banner on a chosen network type, plays the ad page's events, and checks the
 * address, visibility, scripts run, reported events and launched tasks. The tests share static
 * state (the network type, the launchers and the application resources), so parallel runs are
 * disabled.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using Ixvinix.Ads.WindowsPhone7;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AdBannerTests
{
	/// <summary>
	/// Each AdvEvent is stored as "type:message"; it is filled from the control's handler, hence
	/// the lock.
	/// </summary>
	private readonly List<string> events = new List<string>();
	private TorveVia banner;
	private WebBrowser browser;
	private Rectangle wings;

	// What a page does: places the banner, then waits for the UI thread to run what the control queued.
	private void Place(NetworkInterfaceType network)
	{
		NetworkInterface.NetworkInterfaceType = network;
		banner = new TorveVia { PadId = "P1", BlockId = "B2" };
		banner.AdvEvent += (source, args) => { lock (events) events.Add(args.EventType + ":" + args.EventMessage); };
		banner.ApplyTemplate();
		FrameworkElement root = (FrameworkElement)VisualTreeHelper.GetChild(banner, 0);
		browser = (WebBrowser)VisualTreeHelper.GetChild(root, 0);
		wings = (Rectangle)VisualTreeHelper.GetChild(root, 1);
		// Offline the control navigates nowhere but raises an event, so either condition ends the
		// wait, with a limit of 5 seconds.
		Assert.True(SpinWait.SpinUntil(() => browser.Source != null || events.Count > 0, 5000));
		// The dispatcher runs actions one at a time in order, so this one runs only after
		// everything the control queued before it.
		ManualResetEvent idle = new ManualResetEvent(false);
		banner.Dispatcher.BeginInvoke(() => idle.Set());
		idle.WaitOne();
	}

	[Fact]
	public void ShowsAdHiddenUntilLoaded()
	{
		Place(NetworkInterfaceType.Wireless80211);
		// The address carries a number and the theme's background as R|G|B, here 0|0|0 for the
		// default dark theme.
		Assert.Matches(@"^https://appsmobile\.example/windows\.html\?\d+&bgColor=0\|0\|0$", browser.Source.ToString());
		Assert.Equal(Visibility.Collapsed, banner.Visibility);
	}

	[Fact]
	public void HandshakeWithAdPage()
	{
		Place(NetworkInterfaceType.Ethernet);
		browser.RaiseLoadCompleted();
		browser.RaiseScriptNotify("IxvinixM:AdInit");
		string uid = Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId"));
		Assert.Equal("IxvinixM.initAd({\"environmentVars\":\"pad_id:P1|block_id:B2|ua:HTC-8500/1.2 Mozilla/4.0 (compatible; MSIE 6.0; Windows CE; IEMobile 7.6) UP.Link/6.3.1.17.0\",\"layoutWidth\":\"480\",\"layoutHeight\":\"80\",\"uid\":\"" + uid + "\"})", browser.Scripts.Single());
		browser.RaiseScriptNotify("IxvinixM:AdLoaded");
		Assert.Equal(Visibility.Visible, banner.Visibility);
		Assert.Equal("IxvinixM.startAd()", browser.Scripts.Last());
		browser.RaiseScriptNotify("IxvinixM:AdError:timeout");
		// A notify without the IxvinixM prefix is not reported, as the events assertion below
		// shows.
		browser.RaiseScriptNotify("Other:AdError:ignored");
		Assert.Equal(new[] { "AdInit:", "AdLoaded:", "AdError:timeout" }, events);
		// Error notifications run no script: only initAd and startAd were invoked.
		Assert.Equal(2, browser.Scripts.Count);
	}

	[Fact]
	public void OfflineReportsErrorAndNavigatesNowhere()
	{
		Place(NetworkInterfaceType.None);
		Assert.Equal(new[] { "AdError:Check internet connection!" }, events);
		Assert.Null(browser.Source);
	}

	[Fact]
	public void TapCallsSetLocationOnlyAfterLoad()
	{
		Place(NetworkInterfaceType.MobileBroadbandGsm);
		wings.RaiseMouseLeftButtonUp();
		// A tap before the page has loaded runs nothing.
		Assert.Empty(browser.Scripts);
		browser.RaiseLoadCompleted();
		wings.RaiseMouseLeftButtonUp();
		Assert.Equal(new[] { "IxvinixM.setLocation()" }, browser.Scripts);
	}

	[Fact]
	public void LinksOpenInPhone()
	{
		Place(NetworkInterfaceType.MobileBroadbandCdma);
		Launchers.Shown.Clear();
		// Plain http and market links are cancelled and handed to the phone's launchers; the
		// banner's own address and https links are left to the browser.
		Assert.True(browser.RaiseNavigating(new Uri("http://shop.example/a")));
		Assert.True(browser.RaiseNavigating(new Uri("market://details?id=7")));
		Assert.False(browser.RaiseNavigating(browser.Source));
		Assert.False(browser.RaiseNavigating(new Uri("https://shop.example/b")));
		Assert.Equal(new[] { "WebBrowserTask http://shop.example/a", "MarketplaceDetailTask Applications 7" }, Launchers.Shown);
	}

	[Fact]
	public void UtilsHelpers()
	{
		Dictionary<string, object> nested = new Dictionary<string, object> { { "n", 5 } };
		Assert.Equal("{\"s\":\"a\\\"b\\\\c\",\"d\":{\"n\":5},\"u\":null}", Utils.ToJson(new Dictionary<string, object> { { "s", "a\"b\\c" }, { "d", nested }, { "u", null } }));
		Assert.True(Utils.IsFileURI("file:///a"));
		// The scheme check is case-sensitive, so "File" fails.
		Assert.False(Utils.IsFileURI("File:///a"));
		Assert.True(Utils.IsHttpURI("http://a"));
		Assert.False(Utils.IsHttpURI("https://a"));
		Assert.True(Utils.IsMarketPlaceURI("market://a"));
		Assert.False(Utils.IsMarketPlaceURI("http://a"));
		// The shared resource is restored before asserting, so a failed assertion can't leave
		// other tests on this light color.
		Application.Current.Resources["PhoneBackgroundColor"] = Color.FromArgb(255, 255, 254, 253);
		Color color = Utils.FetchBackGroundColor().Color;
		Application.Current.Resources["PhoneBackgroundColor"] = Color.FromArgb(255, 0, 0, 0);
		Assert.Equal(new byte[] { 255, 254, 253 }, new[] { color.R, color.G, color.B });
	}

	[Fact]
	public void OnlineNetworkTypes()
	{
		NetworkInterfaceType[] online = { NetworkInterfaceType.Ethernet, NetworkInterfaceType.Wireless80211, NetworkInterfaceType.MobileBroadbandGsm, NetworkInterfaceType.MobileBroadbandCdma };
		// Every enum value is checked, so None is the only type expected to count as offline.
		foreach (NetworkInterfaceType type in Enum.GetValues<NetworkInterfaceType>())
			Assert.Equal(online.Contains(type), Utils.IsOnlineNetworkType(type));
	}
}
