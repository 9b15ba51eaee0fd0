// Stand-in for the phone's Silverlight platform (System.Windows): dependency properties, the element
// tree, a control's template read from Themes/generic.xaml, the UI thread's dispatcher, the theme's
// resources and the application object. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
	public class PropertyMetadata
	{
	}

	public class DependencyProperty
	{
		public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
		{
			return new DependencyProperty();
		}
	}

	public class DependencyObject
	{
		private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

		public Dispatcher Dispatcher
		{
			get { return Dispatcher.UIThread; }
		}

		public object GetValue(DependencyProperty dp)
		{
			object value;
			return values.TryGetValue(dp, out value) ? value : null;
		}

		public void SetValue(DependencyProperty dp, object value)
		{
			values[dp] = value;
		}
	}

	public enum Visibility
	{
		Visible,
		Collapsed
	}

	public class UIElement : DependencyObject
	{
		public Visibility Visibility { get; set; }
		public bool IsHitTestVisible { get; set; } = true;
		public event EventHandler<MouseButtonEventArgs> MouseLeftButtonUp;

		// The host's part: the user lifts a finger from the element.
		public void RaiseMouseLeftButtonUp()
		{
			if (MouseLeftButtonUp != null)
				MouseLeftButtonUp(this, new MouseButtonEventArgs());
		}
	}

	public class FrameworkElement : UIElement
	{
		internal readonly List<FrameworkElement> visualChildren = new List<FrameworkElement>();
		public string Name { get; set; }
		// No layout is done: an element is as large as its template says.
		public double Width { get; set; }
		public double Height { get; set; }
		public double ActualWidth { get { return Width; } }
		public double ActualHeight { get { return Height; } }
	}

	public class Application
	{
		public static readonly Application Current = new Application();
		// The dark theme, unless the host's part sets another.
		public readonly Dictionary<object, object> Resources = new Dictionary<object, object> { { "PhoneBackgroundColor", Color.FromArgb(255, 0, 0, 0) } };
		public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

		internal void OnUnhandledException(Exception e)
		{
			if (UnhandledException != null)
				UnhandledException(this, new ApplicationUnhandledExceptionEventArgs());
		}
	}

	public class ApplicationUnhandledExceptionEventArgs : EventArgs
	{
	}

	public class Deployment : DependencyObject
	{
		public static readonly Deployment Current = new Deployment();
	}
}

namespace System.Windows.Controls
{
	public class Control : FrameworkElement
	{
		private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

		protected object DefaultStyleKey { get; set; }

		public virtual void OnApplyTemplate()
		{
		}

		// As on the phone: the default style comes from Themes/generic.xaml in the assembly of the
		// type that DefaultStyleKey names; its template's parts are created, then OnApplyTemplate runs.
		public bool ApplyTemplate()
		{
			Type key = DefaultStyleKey as Type;
			if (key == null || visualChildren.Count > 0)
				return false;
			using (var theme = key.Assembly.GetManifestResourceStream("Themes/generic.xaml"))
			{
				XElement template = XDocument.Load(theme).Descendants().First(e => e.Name.LocalName == "ControlTemplate" && ((string)e.Attribute("TargetType")).Split(':').Last() == key.Name);
				visualChildren.Add(Create(template.Elements().Single()));
			}
			OnApplyTemplate();
			return true;
		}

		private static FrameworkElement Create(XElement part)
		{
			var element = (FrameworkElement)Activator.CreateInstance(typeof(Control).Assembly.GetTypes().First(t => t.Name == part.Name.LocalName));
			foreach (XAttribute attribute in part.Attributes())
			{
				var property = element.GetType().GetProperty(attribute.Name.LocalName);
				// Attributes the stand-in has no property for (brushes, say) are skipped.
				if (property != null)
					property.SetValue(element, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
			}
			element.visualChildren.AddRange(part.Elements().Select(Create));
			return element;
		}

		protected DependencyObject GetTemplateChild(string childName)
		{
			return Find(this, childName);
		}

		private static FrameworkElement Find(FrameworkElement parent, string name)
		{
			return parent.visualChildren.Select(c => c.Name == name ? c : Find(c, name)).FirstOrDefault(c => c != null);
		}
	}

	public class ContentControl : Control
	{
	}

	public class Grid : FrameworkElement
	{
	}
}

namespace System.Windows.Shapes
{
	public class Rectangle : FrameworkElement
	{
	}
}

namespace System.Windows.Input
{
	public class MouseButtonEventArgs : EventArgs
	{
	}
}

namespace System.Windows.Media
{
	public struct Color
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		public static Color FromArgb(byte a, byte r, byte g, byte b)
		{
			return new Color { A = a, R = r, G = g, B = b };
		}
	}

	public class SolidColorBrush
	{
		public SolidColorBrush(Color color)
		{
			Color = color;
		}

		public Color Color { get; set; }
	}

	public static class VisualTreeHelper
	{
		public static DependencyObject GetChild(DependencyObject reference, int childIndex)
		{
			return ((FrameworkElement)reference).visualChildren[childIndex];
		}
	}
}

namespace System.Windows.Threading
{
	// The UI thread: what BeginInvoke is given runs later, one at a time, in order.
	public class Dispatcher
	{
		internal static readonly Dispatcher UIThread = new Dispatcher();
		private readonly TaskScheduler thread = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

		public void BeginInvoke(Action a)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					a();
				}
				catch (Exception e)
				{
					Application.Current.OnUnhandledException(e);
				}
			}, CancellationToken.None, TaskCreationOptions.None, thread);
		}
	}
}
