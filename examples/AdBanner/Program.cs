// What a phone app's page does with the ad banner, then the ad page played through the browser.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using Ixvinix.Ads.WindowsPhone7;

public static class Program
{
	public static void Main()
	{
		TorveVia banner = new TorveVia { PadId = "1001", BlockId = "2002" };
		banner.AdvEvent += (source, args) => Console.WriteLine("AdvEvent: " + args.EventType + " " + args.EventMessage);
		banner.ApplyTemplate();

		FrameworkElement root = (FrameworkElement)VisualTreeHelper.GetChild(banner, 0);
		WebBrowser browser = (WebBrowser)VisualTreeHelper.GetChild(root, 0);
		Rectangle wings = (Rectangle)VisualTreeHelper.GetChild(root, 1);
		SpinWait.SpinUntil(() => browser.Source != null, 5000);
		// Whatever the control queued on the UI thread has run once this has.
		ManualResetEvent idle = new ManualResetEvent(false);
		banner.Dispatcher.BeginInvoke(() => idle.Set());
		idle.WaitOne();

		Console.WriteLine("Browser sent to: " + browser.Source);
		Console.WriteLine("Visibility: " + banner.Visibility);
		browser.RaiseLoadCompleted();
		browser.RaiseScriptNotify("IxvinixM:AdInit");
		browser.RaiseScriptNotify("IxvinixM:AdLoaded");
		Console.WriteLine("Visibility: " + banner.Visibility);
		wings.RaiseMouseLeftButtonUp();
		Console.WriteLine("http: link cancelled: " + browser.RaiseNavigating(new Uri("http://shop.example/offer")));
		Console.WriteLine("market: link cancelled: " + browser.RaiseNavigating(new Uri("market://details?id=1")));
		foreach (string script in browser.Scripts)
			Console.WriteLine("Script: " + script);
	}
}
