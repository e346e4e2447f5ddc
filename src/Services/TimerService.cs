/*
 * Starts a repeating dispatcher timer that shows a notification with the current count of expired
 * activities. Settings must be loaded before InitTimer is called.
 */
using InformerNew.Services;
using Microsoft.Maui.Dispatching;

namespace InformerNew.Services
{
	public static class TimerService
	{
        private static IDispatcherTimer _notificationTimer;
		private static UserDataService UserDataService { get; set; }

		/// <summary>
		/// Creates the timer and starts it.
		/// </summary>
		public static void InitTimer(UserDataService userDataService)
		{
			UserDataService = userDataService;
            _notificationTimer = Application.Current.Dispatcher.CreateTimer();
            // The setting is in hours, so a TimerValueHour of 2 gives 7200 seconds.
            _notificationTimer.Interval = TimeSpan.FromSeconds(userDataService.Settings.TimerValueHour * 3600);
			_notificationTimer.Tick += (sender, e) =>
			{
				// The count is read at each tick, so later updates appear in the notification.
				userDataService.NotificationService?.ShowNotificationAsync("Просроченные активности", $"У вас есть {userDataService.CountOfExpiredActivities} не выполненых активностей!", "Отложить");
			};
			_notificationTimer.Start();
		}
	}
}
