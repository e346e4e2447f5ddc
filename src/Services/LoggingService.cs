/*
 * Appends each message plus a newline to informer.log under LogPath when IsEnabled is set. If that
 * directory is missing, the exception text goes to informer.log in the temp folder.
 */
namespace InformerNew.Services
{
	public class LoggingService
	{
		public string LogPath;
		public bool IsEnabled;

		public LoggingService(string path, bool isEnabled) {
			LogPath = path;
			IsEnabled = isEnabled;
		}
		public void Log(string message)
		{
			if (IsEnabled)
			{
				try
				{
					File.AppendAllText(Path.Combine(LogPath,"informer.log"), message + "\n");
				}
				catch(DirectoryNotFoundException ex)
				{
					File.AppendAllText(Path.Combine(Path.GetTempPath(), "informer.log"), $"{ex.Message}\n{ex.StackTrace}");
				}
			}
		}
	}
}
