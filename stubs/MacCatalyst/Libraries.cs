// Stand-ins for two MAUI libraries that no package registry here serves: CommunityToolkit.Maui (its builder
// call, the folder picker, which asks for the folder on the host's input, and its Views namespace) and
// Microsoft.Maui.Controls.Compatibility (its builder call, which has nothing to set up here).
using CommunityToolkit.Maui.Storage;

namespace CommunityToolkit.Maui
{
	public static class AppBuilderExtensions
	{
		public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
	}
}

namespace CommunityToolkit.Maui.Views
{
	static class Namespace
	{
	}
}

namespace CommunityToolkit.Maui.Storage
{
	public static class FolderPicker
	{
		/// <summary>An empty line, the end of input or a folder that does not exist cancels.</summary>
		public static async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
		{
			Console.WriteLine("[folder] choose a folder:");
			var path = await UIKit.UIApplication.ReadLineAsync();
			return Directory.Exists(path) ? new FolderPickerResult { Folder = new Folder { Path = Path.GetFullPath(path) } } : new FolderPickerResult();
		}
	}

	public class FolderPickerResult
	{
		public Folder Folder { get; init; }
		public bool IsSuccessful => Folder != null;
	}

	public class Folder
	{
		public string Path { get; init; }
	}
}

namespace Microsoft.Maui.Controls.Compatibility.Hosting
{
	public static class AppHostBuilderExtensions
	{
		public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder) => builder;
	}
}
