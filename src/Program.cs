using UIKit;

namespace InformerNew
{
	public class Program
	{
		// This is the main entry point of the application.
		static void Main(string[] args)
		{
			// if you want to use a different Application Delegate class from "AppDelegate"
			// you can specify it here.
			try
			{
				// Any exception escaping the app's run loop ends up here and is only written to
				// the console.
				UIApplication.Main(args, null, typeof(AppDelegate));
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message + e.StackTrace);
			}
		}
	}
}
