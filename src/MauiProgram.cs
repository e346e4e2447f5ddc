/*
 * Builds the MAUI application by registering the App root, compatibility and toolkit extensions,
 * two fonts, an iOS termination handler and two singleton services. UserDataService later resolves
 * the notification service from this container through ServiceProvider.
 */
using CommunityToolkit.Maui;
using InformerNew.Converters;
using InformerNew.MacCatalyst;
using InformerNew.Pages;
using InformerNew.Services;
using InformerNew.Services.Credentials;
using InformerNew.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Compatibility.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Newtonsoft.Json.Linq;
using UIKit;
using Application = Microsoft.Maui.Controls.Application;
using Grid = Microsoft.Maui.Controls.Grid;

namespace InformerNew
{
	public static class MauiProgram
	{
		public static MauiApp CreateMauiApp()
		{
			var builder = MauiApp.CreateBuilder();
			builder
				.UseMauiApp<App>()
				.UseMauiCompatibility()
				.UseMauiCommunityToolkit()
				.ConfigureFonts(fonts =>
				{
					// The second argument is the alias that styles use to refer to the font file.
					fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
					fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
				});
			builder.ConfigureLifecycleEvents(lifecycle =>
			{
				lifecycle.AddiOS(macCatalystLifecycleBuilder =>
				{
					macCatalystLifecycleBuilder.WillTerminate((e) =>
					{
						// This reads the page of the first window, so it assumes at least one
						// window is open when termination is signalled.
						if (Application.Current.Windows[0].Page.GetType() == typeof(ActivitiesPage))
						{

						}
					});
				});
			});
			// As singletons, each service has one instance for the app's lifetime, shared by every
			// lookup.
			builder.Services.AddSingleton<Services.ITrayService, TrayService>();
			builder.Services.AddSingleton<Services.INotificationService, NotificationService>();
			return builder.Build();
		}
	}
}
