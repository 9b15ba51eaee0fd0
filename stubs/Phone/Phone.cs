// Stand-in for the phone's own platform (Microsoft.Phone): the WebBrowser control, the network type,
// the launchers and the device's and user's extended properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
	// Loads nothing: Navigate records the address, InvokeScript the scripts run. The host's part
	// plays the page through the Raise methods.
	public class WebBrowser : Control
	{
		public readonly List<string> Scripts = new List<string>();
		public bool IsScriptEnabled { get; set; }
		public Uri Source { get; private set; }
		public event EventHandler Navigated;
		public event EventHandler LoadCompleted;
		public event EventHandler<NavigatingEventArgs> Navigating;
		public event EventHandler<NotifyEventArgs> ScriptNotify;

		public void Navigate(Uri uri)
		{
			Source = uri;
		}

		public object InvokeScript(string scriptName, params string[] args)
		{
			lock (Scripts)
				Scripts.Add(string.Join(",", args));
			return null;
		}

		// The page finished loading.
		public void RaiseLoadCompleted()
		{
			if (Navigated != null)
				Navigated(this, EventArgs.Empty);
			if (LoadCompleted != null)
				LoadCompleted(this, EventArgs.Empty);
		}

		// The page called window.external.notify(value).
		public void RaiseScriptNotify(string value)
		{
			if (ScriptNotify != null)
				ScriptNotify(this, new NotifyEventArgs { Value = value });
		}

		// The page follows a link; true when the control cancelled it.
		public bool RaiseNavigating(Uri uri)
		{
			NavigatingEventArgs args = new NavigatingEventArgs { Uri = uri };
			if (Navigating != null)
				Navigating(this, args);
			return args.Cancel;
		}
	}

	public class NavigatingEventArgs : EventArgs
	{
		public Uri Uri { get; set; }
		public bool Cancel { get; set; }
	}

	public class NotifyEventArgs : EventArgs
	{
		public string Value { get; set; }
	}
}

namespace Microsoft.Phone.Net.NetworkInformation
{
	public enum NetworkInterfaceType
	{
		None,
		Ethernet,
		Wireless80211,
		MobileBroadbandGsm,
		MobileBroadbandCdma
	}

	public static class NetworkInterface
	{
		// The device's connection; the host's part may set another (None: offline).
		public static NetworkInterfaceType NetworkInterfaceType { get; set; } = NetworkInterfaceType.Wireless80211;
	}
}

namespace Microsoft.Phone.Tasks
{
	public enum MarketplaceContentType
	{
		Applications
	}

	// What the launchers opened on the phone, in order.
	public static class Launchers
	{
		public static readonly List<string> Shown = new List<string>();

		internal static void Show(string what)
		{
			Console.WriteLine("Phone opens: " + what);
			lock (Shown)
				Shown.Add(what);
		}
	}

	public class WebBrowserTask
	{
		public Uri Uri { get; set; }

		public void Show()
		{
			Launchers.Show("WebBrowserTask " + Uri);
		}
	}

	public class MarketplaceDetailTask
	{
		public string ContentIdentifier { get; set; }
		public MarketplaceContentType ContentType { get; set; }

		public void Show()
		{
			Launchers.Show("MarketplaceDetailTask " + ContentType + " " + ContentIdentifier);
		}
	}
}

namespace Microsoft.Phone.Info
{
	// The device is this machine.
	public static class DeviceExtendedProperties
	{
		private const string VendorFile = "/sys/class/dmi/id/sys_vendor";

		private static readonly Dictionary<string, object> properties = new Dictionary<string, object>
		{
			{ "DeviceUniqueId", SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)) },
			{ "DeviceManufacturer", File.Exists(VendorFile) ? File.ReadAllText(VendorFile).Trim() : "" },
			{ "DeviceName", Environment.MachineName }
		};

		public static object GetValue(string propertyName)
		{
			return properties[propertyName];
		}
	}

	// No account is signed in.
	public static class UserExtendedProperties
	{
		public static object GetValue(string propertyName)
		{
			return null;
		}
	}

	public static class DeviceStatus
	{
		public static long ApplicationCurrentMemoryUsage
		{
			get { return Environment.WorkingSet; }
		}
	}
}
