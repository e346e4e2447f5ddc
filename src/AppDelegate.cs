/*
 * Registers the iOS app delegate, which builds the app through MauiProgram.
 */
namespace InformerNew;
using Foundation;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
