/*
 * Static helpers; PrepareApplication compares the settings Id with Guid.Empty, so Settings must
 * not be null.
 */
using InformerNew.Pages;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;

namespace InformerNew.Utils
{
	public static class InformerSettingsUtils
	{
        private static IDispatcherTimer _notificationTimer;
        private static Window Window;

		public static void PrepareApplication(Services.UserDataService userDataService)
		{
			if (userDataService.Settings.Id != Guid.Empty)
			{
			}
		}

		public static void SubscribeToClosingEvent()
		{
		}
	}
}
