// Stand-in for the Mac's side of a Mac Catalyst app (UIKit's UIApplication.Main). It creates the app
// delegate, builds the MAUI app, creates its window, and runs the main thread loop. Pages get plain handler
// stand-ins, so MAUI treats them as shown; alerts, the browser and the status bar are printed, and typed
// commands on standard input stand in for the user: show, type <placeholder>=<text>, click <text> [n],
// toggle, quit (end of input is quit too). Output lines start with [window], [screen], [alert], [browser],
// [tray] or [folder].
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.LifecycleEvents;

namespace UIKit
{
	public class UIApplication
	{
		static MainLoop _loop;
		static Window _window;
		static Page _shown;
		static TaskCompletionSource<string> _lineRequest;

		/// <summary>
		/// args and principalClassName are ignored here, while UIKit's Main uses the principal
		/// class name to choose the application class; unlike UIKit's Main, which never returns,
		/// this one returns once the loop stops.
		/// </summary>
		public static void Main(string[] args, string principalClassName, Type delegateClassName)
		{
			_loop = new MainLoop();
			_shown = null;
			DispatcherProvider.SetCurrent(_loop);
			typeof(Browser).GetMethod("SetDefault", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
				.Invoke(null, [new PrintedBrowser()]);

			var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateClassName);
			var mauiApp = appDelegate.Launch();
			var context = new MauiContext(new HostServices(mauiApp.Services));
			var application = mauiApp.Services.GetRequiredService<IApplication>();
			_window = (Window)application.CreateWindow(new ActivationState(context));
			_window.Handler = Attach(new WindowStandIn(), context);
			Console.WriteLine($"[window] {Size(_window.MinimumWidth, _window.MaximumWidth, 800)}x{Size(_window.MinimumHeight, _window.MaximumHeight, 600)}");

			new Thread(ReadCommands) { IsBackground = true }.Start();
			ShowTopPage();
			_loop.Run(ShowTopPage);

			// WillTerminate is raised here, after input ends or quit is typed, rather than by the
			// system when it ends the process.
			mauiApp.Services.GetRequiredService<ILifecycleEventService>()
				.InvokeEvents<iOSLifecycle.WillTerminate>(nameof(iOSLifecycle.WillTerminate), del => del(new UIApplication()));
		}

		/// <summary>The next input line, for the folder picker.</summary>
		internal static Task<string> ReadLineAsync()
		{
			_lineRequest = new TaskCompletionSource<string>();
			return _lineRequest.Task;
		}

		static double Size(double minimum, double maximum, double preferred) => Math.Max(minimum, Math.Min(maximum, preferred));

		static T Attach<T>(T handler, IMauiContext context) where T : IElementHandler
		{
			handler.SetMauiContext(context);
			return handler;
		}

		static Page TopPage => _window.Navigation.ModalStack.LastOrDefault() ?? _window.Page;

		static void ShowTopPage()
		{
			var top = TopPage;
			if (top == _shown)
				return;
			_shown = top;
			top.Handler ??= Attach(new PageStandIn(), _window.Handler.MauiContext);
			Console.WriteLine("[screen] " + top.GetType().Name);
		}

		static void ReadCommands()
		{
			while (true)
			{
				var line = Console.In.ReadLine();
				var request = Interlocked.Exchange(ref _lineRequest, null);
				if (request != null)
				{
					request.SetResult(line);
					continue;
				}
				if (line == null || line.Trim() == "quit")
				{
					_loop.Dispatch(_loop.Stop);
					return;
				}
				_loop.Send(() => Run(line.Trim()));
			}
		}

		static void Run(string line)
		{
			var (verb, rest) = line.IndexOf(' ') is var i and > 0 ? (line[..i], line[(i + 1)..]) : (line, "");
			var controls = Controls(TopPage).ToList();
			switch (verb)
			{
				case "show":
					foreach (var (control, row) in controls)
						Console.WriteLine(Describe(control, row));
					break;
				case "type":
					var parts = rest.Split('=', 2);
					var entry = controls.Select(c => c.Control).OfType<Entry>().FirstOrDefault(e => e.Placeholder == parts[0]);
					if (entry == null || parts.Length < 2)
						Console.WriteLine("no entry " + parts[0]);
					else if (entry.IsEnabled && !entry.IsReadOnly)
						entry.Text = parts[1];
					break;
				case "click":
					var last = rest.LastIndexOf(' ');
					var numbered = last > 0 && int.TryParse(rest[(last + 1)..], out _);
					var text = numbered ? rest[..last] : rest;
					var n = numbered ? int.Parse(rest[(last + 1)..]) : 1;
					var button = controls.Select(c => c.Control).OfType<Button>().Where(b => b.Text == text).Skip(n - 1).FirstOrDefault();
					var item = AppKit.NSStatusBar.SystemStatusBar.Items.LastOrDefault(t => t.Title == text);
					if (button != null)
						((IButtonController)button).SendClicked();
					else if (item != null)
						item.Activate();
					else
						Console.WriteLine("no button " + rest);
					break;
				case "toggle":
					var toggle = controls.Select(c => c.Control).OfType<Switch>().FirstOrDefault();
					if (toggle?.IsEnabled == true)
						toggle.IsToggled = !toggle.IsToggled;
					break;
				default:
					Console.WriteLine("commands: show, type <placeholder>=<text>, click <text> [n], toggle, quit");
					break;
			}
		}

		/// <summary>The page's controls in order; a list's rows are built with its own ItemTemplate.</summary>
		static IEnumerable<(Element Control, Grid Row)> Controls(Element element, Grid row = null)
		{
			if (element is ListView list)
			{
				foreach (var data in list.ItemsSource ?? Array.Empty<object>())
				{
					var cell = (ViewCell)list.ItemTemplate.CreateContent();
					cell.BindingContext = data;
					foreach (var control in Controls(cell.View, cell.View as Grid))
						yield return control;
				}
				yield break;
			}
			if (element is Label or Entry or Button or Switch or ActivityIndicator)
				yield return (element, row);
			foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
				foreach (var control in Controls(child, row))
					yield return control;
		}

		static string Describe(Element control, Grid row)
		{
			var view = (VisualElement)control;
			var state = (view.IsEnabled ? "" : " disabled") + (view.IsVisible ? "" : " hidden");
			var prefix = row == null ? "" : $"row {row.BackgroundColor?.ToArgbHex()}: ";
			return prefix + control switch
			{
				Label label => $"label \"{label.Text}\"{state}",
				Entry entry => $"entry \"{entry.Placeholder}\" = \"{entry.Text}\"{state}",
				Button button => $"button \"{button.Text}\"{state}",
				Switch toggle => $"switch {(toggle.IsToggled ? "on" : "off")}{state}",
				_ => $"spinner{(view.IsVisible ? " shown" : " hidden")}",
			};
		}

		class WindowStandIn() : ElementHandler<IWindow, object>(ElementMapper)
		{
			protected override object CreatePlatformElement() => new();
		}

		class PageStandIn() : ViewHandler<IView, object>(ViewMapper)
		{
			protected override object CreatePlatformView() => new();
		}

		/// <summary>The app's services, plus the host's answer to the alerts that pages request.</summary>
		class HostServices(IServiceProvider services) : IServiceProvider, IKeyedServiceProvider
		{
			public object GetService(Type serviceType) => services.GetService(serviceType);

			public object GetKeyedService(Type serviceType, object serviceKey) =>
				serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert" && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
					? new Func<Page, AlertArguments, Task<bool>>(ShowAlert)
					: (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

			public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
				GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType);

			/// <summary>
			/// Every alert is printed and answered at once with false, whereas MAUI's DisplayAlert
			/// waits until the user dismisses it.
			/// </summary>
			static Task<bool> ShowAlert(Page page, AlertArguments alert)
			{
				Console.WriteLine($"[alert] {alert.Title} | {alert.Message} | {alert.Cancel}");
				return Task.FromResult(false);
			}
		}

		class PrintedBrowser : IBrowser
		{
			/// <summary>
			/// Nothing is opened: the address is printed and success is reported, whereas MAUI's
			/// Browser.OpenAsync launches the system browser.
			/// </summary>
			public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
			{
				Console.WriteLine("[browser] " + uri);
				return Task.FromResult(true);
			}
		}
	}
}
