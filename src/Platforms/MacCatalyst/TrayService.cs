using AppKit;
using InformerNew.Services;

namespace InformerNew.MacCatalyst
{
	/// <summary>
	/// The app's item in the menu bar; its title shows the live connection's status, including a
	/// status that arrived before the item was set up.
	/// </summary>
	public class TrayService : ITrayService
	{
		NSStatusItem _statusItem;
		string _status;

		public Action ClickHandler { get; set; }

		public void Initialize(UserDataService userDataService)
		{
			if (_statusItem == null)
			{
				_statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(-1);
				_statusItem.Activated += (sender, e) => ClickHandler?.Invoke();
			}
			ShowStatus();
		}

		/// <summary>
		/// May be called from any thread; the title changes on the main thread.
		/// </summary>
		public void SetWebSocketStatus(string status)
		{
			_status = status;
			MainThread.BeginInvokeOnMainThread(ShowStatus);
		}

		void ShowStatus()
		{
			if (_statusItem != null)
			{
				_statusItem.Title = _status == null ? "Informer" : "Informer: " + _status;
			}
		}
	}
}
