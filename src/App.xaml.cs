/*
 * Sets up the application with the login page as its root page and a date colour converter in app
 * resources. Each new window gets equal minimum and maximum sizes.
 */
using InformerNew.Converters;
using InformerNew.Services;
using Newtonsoft.Json;

namespace InformerNew;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();

        MainPage = new MainPage();
        MainPage.Title = "Informer";

        Resources.Add("DateColorConverter", new DateColorConverter());
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        var window = base.CreateWindow(activationState);
        // Equal minimum and maximum in each direction fix the window at 1000 by 700, so the user
        // cannot resize it.
        window.MinimumWidth = 1000;
        window.MaximumWidth = 1000;
        window.MinimumHeight = 700;
        window.MaximumHeight = 700;

        return window;
    }

}
