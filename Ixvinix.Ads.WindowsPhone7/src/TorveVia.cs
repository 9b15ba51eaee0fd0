/*
 * Shows a web-hosted ad banner that stays collapsed until the page in its template's browser
 * reports "AdLoaded". When the template is applied, TorveVia subscribes its own handler, then
 * reads the network type on a thread-pool thread; if the type counts as online, it switches to the
 * dispatcher and builds an IxvinixAdv from the template's browser, the two ids and the current
 * AdvEvent chain. Otherwise it raises AdError. IxvinixAdv navigates to the ad page and turns
 * script notifications of the form prefix:type:message into AdvEvent calls. It answers AdInit and
 * AdLoaded by evaluating script, and sends outgoing http and market links to the phone's browser
 * or store. Utils supplies JSON text, URI prefix tests, the theme color, device properties and the
 * online check.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;

namespace Ixvinix.Ads.WindowsPhone7
{
	/// <summary>
	/// Both classes raise events with this signature; the source is the TorveVia or IxvinixAdv
	/// instance that raised them.
	/// </summary>
	public delegate void IxvinixAdvEventHandler(object source, IxvinixAdvEventArgs args);

	public class IxvinixAdvEventArgs
	{
		public string EventType = "";
		public string EventMessage = "";
	}

	public class TorveVia : ContentControl
	{
		/// <summary>
		/// These values are read only when IxvinixAdv is built, so later changes to PadId or
		/// BlockId are not passed to the page.
		/// </summary>
		public static readonly DependencyProperty PadIdProperty = DependencyProperty.Register("PadId", typeof(string), typeof(TorveVia), null);
		public static readonly DependencyProperty BlockIdProperty = DependencyProperty.Register("BlockId", typeof(string), typeof(TorveVia), null);

		private const string Advertising = "Advertising";

		/// <summary>
		/// Serves only as the callback of CheckCurrentNetworkType and is raised on a thread-pool
		/// thread.
		/// </summary>
		private event EventHandler NetworkInterfaceTypeChanged;
		/// <summary>
		/// Written on the worker thread just before NetworkInterfaceTypeChanged fires, and read by
		/// the handler on that same thread.
		/// </summary>
		private NetworkInterfaceType _currentNetworkType;
		public event IxvinixAdvEventHandler AdvEvent;
		private IxvinixAdv adv;

		// Блок
		public string BlockId
		{
			get { return GetValue(BlockIdProperty) as string; }
			set { SetValue(BlockIdProperty, value); }
		}

		// Площадка
		public string PadId
		{
			get { return GetValue(PadIdProperty) as string; }
			set { SetValue(PadIdProperty, value); }
		}

		/// <summary>
		/// Конструктор адвер. баннера
		/// </summary>
		public TorveVia()
		{
			// The default style's template must supply the parts "wBrowser" and "AlwaysWithWings"
			// that are looked up below.
			DefaultStyleKey = typeof(TorveVia);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The control stays hidden until an AdLoaded event arrives.
			this.Visibility = Visibility.Collapsed;

			// This must be subscribed before IxvinixAdv is created. The constructor gets a copy
			// of the AdvEvent delegate, so handlers added later never see ad events.
			AdvEvent += delegate(object sender, IxvinixAdvEventArgs args)
			{
				switch (args.EventType)
				{
					case "AdLoaded":
						this.Visibility = Visibility.Visible;
						break;
					default:
						return;
				}
			};

			// This runs off the UI thread, so template lookup and browser setup are posted to the
			// Dispatcher.
			NetworkInterfaceTypeChanged += (s, e) =>
			{
				if (Utils.IsOnlineNetworkType(_currentNetworkType))
				{
					this.Dispatcher.BeginInvoke(() =>
					{
						WebBrowser wb = GetTemplateChild("wBrowser") as WebBrowser;
						adv = new IxvinixAdv(wb, GetValue(PadIdProperty) as string, GetValue(BlockIdProperty) as string, AdvEvent);
						Rectangle tapArea = GetTemplateChild("AlwaysWithWings") as Rectangle;
						// The browser has hit testing turned off, so taps reach the page only
						// through this setLocation script call.
						tapArea.MouseLeftButtonUp += (sender, args) =>
							{
								adv.call("setLocation");
							};
					});
				}
				else
				{
					// Raised on the worker thread. The built-in handler ignores AdError, so the
					// control stays collapsed.
					OnAdvEvent("AdError", "Check internet connection!");
				}
			};

			// The result arrives later, through NetworkInterfaceTypeChanged.
			CheckCurrentNetworkType();
		}

		/// <summary>
		/// Raising does nothing when no handlers are attached.
		/// </summary>
		private void OnAdvEvent(string evntType, string evntMsg)
		{
			IxvinixAdvEventArgs args = new IxvinixAdvEventArgs();
			args.EventType = evntType;
			args.EventMessage = evntMsg;
			if (AdvEvent != null)
			{
				AdvEvent(this, args);
			}
		}

		private void CheckCurrentNetworkType()
		{
			ThreadPool.QueueUserWorkItem(o =>
			{
				_currentNetworkType = NetworkInterface.NetworkInterfaceType;

				if (NetworkInterfaceTypeChanged != null)
				{
					NetworkInterfaceTypeChanged(this, EventArgs.Empty);
				}
			});
		}
	}

	public class IxvinixAdv
	{
		private const string BEGUNM = "IxvinixM";

		private IxvinixAdvEventHandler AdvEvent;
		/// <summary>
		/// Fixed for the life of the instance, so URI yields the same text while the theme
		/// background stays the same.
		/// </summary>
		private int rnd = new Random().Next();

		private string URI
		{
			get
			{
				// Recomputed on each read. For example, a black background gives bgColor "0|0|0".
				SolidColorBrush backGroundColor = Utils.FetchBackGroundColor();
				string bgColor = backGroundColor.Color.R + "|" + backGroundColor.Color.G + "|" + backGroundColor.Color.B;
				return "https://appsmobile.example/windows.html?" + rnd + "&bgColor=" + bgColor;
			}
		}

		private WebBrowser web;

		public WebBrowser advertising
		{
			get
			{
				return web;
			}
		}

		/// <summary>
		/// Set by LoadCompleted; until then both call overloads silently do nothing.
		/// </summary>
		private bool isLoaded = false;

		/// <summary>
		/// Конструктор адвер. баннера
		/// </summary>
		/// <param name="wb">WebBrowser</param>
		/// <param name="PadId">ID площадки</param>
		/// <param name="BlockId">ID блока</param>
		/// <param name="e">Событие</param>
		public IxvinixAdv(WebBrowser wb, string PadId, string BlockId, IxvinixAdvEventHandler e)
		{
			web = wb;
			web.IsScriptEnabled = true;
			web.IsHitTestVisible = false;
			// Holds the delegate as it was when passed in; these handlers receive events whose
			// source is this IxvinixAdv.
			AdvEvent = e;

			web.Navigated += (sender, args) =>
			{
			};

			// If the URI is malformed, AdError is raised and the Navigating, ScriptNotify and
			// LoadCompleted handlers are never attached.
			try
			{
				web.Navigate(new Uri(URI));
			}
			catch (UriFormatException)
			{
				OnAdvEvent("AdError", "invalid url format");
				return;
			}

			web.Navigating += (sender, args) =>
			{
				// Links starting with "http:" or "market:" are cancelled here and opened in the phone
				// browser or the store. Links starting with "https:" match neither.
				if (Utils.IsHttpURI(args.Uri.ToString()) && (!String.Equals(args.Uri.ToString(), URI, StringComparison.OrdinalIgnoreCase)))
				{
					args.Cancel = true;
					WebBrowserTask tsk = new WebBrowserTask { Uri = args.Uri };
						tsk.Show();
				}
				else if (Utils.IsMarketPlaceURI(args.Uri.ToString()))
				{
					args.Cancel = true;
					MarketplaceDetailTask tsk = new MarketplaceDetailTask { ContentIdentifier = Regex.Match(args.Uri.Query, "[?&]id=([^&]*)").Groups[1].Value, ContentType = MarketplaceContentType.Applications };
					tsk.Show();
				}
			};

			web.ScriptNotify += (sender, args) =>
			{
				char[] delimiter = { ':' };
				// Messages have the form "IxvinixM:type:message". "IxvinixM:AdError:timeout"
				// raises AdError with "timeout". Any text after a third colon is dropped.
				string[] parts = args.Value.Split(delimiter);
				if (parts[0] == BEGUNM)
				{
					// Each prefixed message is re-raised first, which lets TorveVia become visible
					// on AdLoaded; the switch then replies to the page.
					OnAdvEvent(parts[1], parts.Length > 2 ? parts[2] : "");
					switch (parts[1])
					{
						case "AdInit":
							Dictionary<string, object> initAdParams = new Dictionary<string, object>();
							initAdParams.Add("environmentVars", "pad_id:" + PadId + "|block_id:" + BlockId + "|ua:HTC-8500/1.2 Mozilla/4.0 (compatible; MSIE 6.0; Windows CE; IEMobile 7.6) UP.Link/6.3.1.17.0");
							// The size goes in as text, so ToJson quotes it; for example, a width
							// of 480 becomes "480".
							initAdParams.Add("layoutWidth", web.ActualWidth.ToString());
							initAdParams.Add("layoutHeight", web.ActualHeight.ToString());
							// This may be null if the device id cannot be read; ToJson writes null.
							initAdParams.Add("uid", Utils.GetDeviceUniqueID());
							call("initAd", initAdParams);
							break;
						case "AdLoaded":
							// The page gets startAd only after the handlers have already seen
							// AdLoaded.
							call("startAd");
							break;
					}
				}
			};

			web.LoadCompleted += (sender, args) => { isLoaded = true; };
		}
		
		/// <summary>
		/// Evaluates "IxvinixM.func()" in the page; for example, call("startAd") runs
		/// IxvinixM.startAd().
		/// </summary>
		public void call(string func)
		{
			if (isLoaded)
				web.InvokeScript("eval", new string[] { BEGUNM + "." + func + "()" });
		}

		/// <summary>
		/// Passes the dictionary as a single JSON object argument, as in IxvinixM.initAd({...}).
		/// </summary>
		public void call(string func, Dictionary<string, object> p)
		{
			if (isLoaded)
				web.InvokeScript("eval", new string[] { BEGUNM + "." + func + "(" + Utils.ToJson(p) + ")" });
		}

		private void OnAdvEvent(string evntType, string evntMsg)
		{
			IxvinixAdvEventArgs args = new IxvinixAdvEventArgs();
			args.EventType = evntType;
			args.EventMessage = evntMsg;
			if (AdvEvent != null)
				AdvEvent(this, args);
		}
	}

	public class Utils
	{
		public static string ToJson(Dictionary<string, object> dict)
		{
			// Builds a flat JSON object. {"a":"x","n":5} becomes {"a":"x","n":5}. Nested
			// dictionaries are written recursively. null is written as null, other values use their
			// ToString text, and keys are not escaped.
			return "{" + string.Join(",", dict.Select(dVal =>
			{
				var key = dVal.Key;
				var val = dVal.Value;
				if (val is Dictionary<string, object>) {
					val = ToJson(val as Dictionary<string, object>);
				} else if (val is string) {
					val = "\"" + (val as string).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
				}
				return string.Format("\"{0}\":{1}", key, val ?? "null");
			}).ToArray()) + "}";
		}
		
		public static bool IsFileURI(string path)
		{
			// Ordinal comparison of the first five characters, so the test is case-sensitive and
			// "HTTP:" does not match.
			return String.CompareOrdinal(path, 0, "file:", 0, 5) == 0;
		}

		public static bool IsHttpURI(string path)
		{
			return String.CompareOrdinal(path, 0, "http:", 0, 5) == 0;
		}

		public static bool IsMarketPlaceURI(string path)
		{
			// Compares seven characters because "market:" is seven characters long.
			return String.CompareOrdinal(path, 0, "market:", 0, 7) == 0;
		}

		public static SolidColorBrush FetchBackGroundColor()
		{
			// Reads the current theme's background color, which URI passes to the page as R|G|B.
			Color color = (Color)Application.Current.Resources["PhoneBackgroundColor"];
			return new SolidColorBrush(color);
		}

		/// <summary>
		/// Получает производителя конкретного мобильного телефона
		/// </summary>
		/// <returns>Производитель телефона</returns>
		internal static string GetDeviceManufacturer()
		{
			// Any failure returns null instead of throwing; the other property readers below
			// follow the same pattern.
			try
			{
				var val = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceManufacturer");
				return val.ToString();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Возвращает имя устройства
		/// </summary>
		/// <returns>Имя устройства</returns>
		internal static string GetDeviceName()
		{
			try
			{
				var val = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceName");
				return val.ToString();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Получает ID девайса в виде Base64 строки
		/// </summary>
		/// <returns>ID девайса</returns>
		internal static string GetDeviceUniqueID()
		{
			try
			{
				var val = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId");
				// The raw id bytes become Base64 text so they can be placed in the JSON sent to
				// initAd.
				return Convert.ToBase64String((byte[])val);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Windows Live AnonymousID
		/// </summary>
		/// <returns>Windows Live AnonymousID</returns>
		internal static string GetUserWindowsLiveAnonymousID()
		{
			try
			{
				var val = Microsoft.Phone.Info.UserExtendedProperties.GetValue("ANID");
				return val.ToString();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Only these four types count as online; any other type, including None, makes TorveVia
		/// raise AdError.
		/// </summary>
		internal static bool IsOnlineNetworkType(NetworkInterfaceType networkType)
		{
			switch (networkType)
			{
				case NetworkInterfaceType.Ethernet:
				case NetworkInterfaceType.Wireless80211:
				case NetworkInterfaceType.MobileBroadbandGsm:
				case NetworkInterfaceType.MobileBroadbandCdma:
					return true;
				default:
					return false;
			}
		}
	}
}
