/*
 * Exposes the running app's dependency container for static lookups from non-injected code.
 */
namespace InformerNew;

public static class ServiceProvider
{
	public static IServiceProvider Current => MauiUIApplicationDelegate.Current.Services;

	public static TService GetService<TService>() => Current.GetService<TService>();
}
