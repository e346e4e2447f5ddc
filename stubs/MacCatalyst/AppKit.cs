// Stand-in for the Mac's menu bar status items (AppKit's NSStatusBar): an item's title is printed as
// "[tray] <title>", and the host's "click <title>" activates the item.
namespace AppKit
{
	public class NSStatusBar
	{
		public static NSStatusBar SystemStatusBar { get; } = new();

		internal List<NSStatusItem> Items { get; } = new();

		public NSStatusItem CreateStatusItem(double length)
		{
			var item = new NSStatusItem();
			Items.Add(item);
			return item;
		}
	}

	public class NSStatusItem
	{
		string _title;

		public string Title
		{
			get => _title;
			set
			{
				_title = value;
				Console.WriteLine("[tray] " + value);
			}
		}

		public event EventHandler Activated;

		internal void Activate() => Activated?.Invoke(this, EventArgs.Empty);
	}
}
