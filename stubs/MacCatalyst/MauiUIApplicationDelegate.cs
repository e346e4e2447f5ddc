// Stand-in for what Apple's platform and MAUI's Mac Catalyst build give the program: the application
// delegate that builds the MAUI app, Foundation's Register attribute and the iOS/Mac Catalyst lifecycle
// events (AddiOS, WillTerminate) on top of MAUI's own lifecycle event service.
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
	public abstract class MauiUIApplicationDelegate
	{
		public static MauiUIApplicationDelegate Current { get; private set; }

		public IServiceProvider Services { get; protected set; }

		protected abstract MauiApp CreateMauiApp();

		/// <summary>Builds the app and keeps its services before anything resolves the application.</summary>
		internal MauiApp Launch()
		{
			Current = this;
			var app = CreateMauiApp();
			Services = app.Services;
			return app;
		}
	}
}

namespace Microsoft.Maui.LifecycleEvents
{
	public interface IiOSLifecycleBuilder : ILifecycleBuilder
	{
	}

	public static class iOSLifecycle
	{
		public delegate void WillTerminate(UIKit.UIApplication application);
	}

	public static class iOSLifecycleExtensions
	{
		public static ILifecycleBuilder AddiOS(this ILifecycleBuilder builder, Action<IiOSLifecycleBuilder> configureDelegate)
		{
			configureDelegate(new iOSLifecycleBuilder(builder));
			return builder;
		}

		public static IiOSLifecycleBuilder WillTerminate(this IiOSLifecycleBuilder lifecycle, iOSLifecycle.WillTerminate del)
		{
			lifecycle.AddEvent(nameof(iOSLifecycle.WillTerminate), del);
			return lifecycle;
		}

		class iOSLifecycleBuilder(ILifecycleBuilder builder) : IiOSLifecycleBuilder
		{
			public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
		}
	}
}

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
	}
}
