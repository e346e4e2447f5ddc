using InformerNew.Services;

namespace InformerNew.MacCatalyst
{
	/// <summary>
	/// Shows each notification as an alert on the current page, on the main thread.
	/// </summary>
	public class NotificationService : INotificationService
	{
		UserDataService _userDataService;

		public void InitNotification(UserDataService userDataService)
		{
			_userDataService = userDataService;
		}

		public void ShowNotificationAsync(string title, string body, string buttonCaption)
		{
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				Page page = _userDataService?.CurrentPage ?? Application.Current.Windows[0].Page;
				await page.DisplayAlert(title, body, buttonCaption);
			});
		}

		/// <summary>
		/// Reminds of the overdue tasks every TimerValueHour hours.
		/// </summary>
		public void ShowTimedNotification()
		{
			TimerService.InitTimer(_userDataService);
		}
	}
}
