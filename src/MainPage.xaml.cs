/*
 * Shows the login form, built entirely in code, and signs the user in before opening the
 * activities page. Saved credentials, the plain button and the domain button all lead to
 * ProceedLogInAsync. It authenticates through AuthUtils, loads user and informer settings, and
 * sets up logging, notifications, the web socket and the application. Then it pushes
 * ActivitiesPage modally. Busy and idle states are three view model flags, IsInputEnabled,
 * IsButtonEnabled and IsLoadingVisible, bound to the controls. Every failure path sets them back
 * so the form can be used again.
 */
using InformerNew.Pages;
using InformerNew.Services;
using InformerNew.Services.Credentials;
using InformerNew.Utils;
using InformerNew.ViewModel;
using System;
using System.IO;

namespace InformerNew;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Stays null until ProceedLogInAsync stores the result of Auth. SetupTrayIcon reads it later,
    /// so the tray only gets a value after a successful sign-in.
    /// </summary>
    UserDataService _userDataService = null;
    MainPageViewModel _viewModel = new();
    AuthUtils _authUtils = new();
    WebSocketService _webSocketService = new();
    CredentialsService _credentialsService = new();

    public MainPage()
    {
        // The page context is set before InitializeComponent. Each control below also sets its own
        // BindingContext to the same view model, so the nameof bindings resolve against it.
        this.BindingContext = _viewModel;
        InitializeComponent();

        // Saved credentials start an automatic sign-in, and the form is locked from the start while
        // it runs.
        var credentials = _credentialsService.LoadCredentials();

        // Without saved credentials the form stays as the view model leaves it and waits for one
        // of the buttons.
        if (credentials != null)
        {
            _viewModel.IsInputEnabled = false;
            _viewModel.IsButtonEnabled = false;
            _viewModel.IsLoadingVisible = true;
            // The sign-in runs once the page is up and is awaited, so a failure reaches the catch,
            // which shows the error and unlocks the form.
            Dispatcher.Dispatch(async () =>
            {
                try
                {
                    await ProceedLogInAsync(credentials);
                }
                catch(Exception e)
                {
                    Log("Error while proceed logging by settings." + e.Message + "\n" + e.StackTrace);
                    DisplayAlert("Ошибка", "Произошла ошибка: " + e.Message, "Готово");
                    _viewModel.IsInputEnabled = true;
                    _viewModel.IsButtonEnabled = true;
                    _viewModel.IsLoadingVisible = false;
                }
            });
        }
        // The labels, entries, buttons and indicator are created here and only placed into the
        // grid further down.
        Label title = new Label
        {
            Text = "Informer",
            FontSize = 55,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = 250,
            HeightRequest = 50,
            TextColor = Color.FromRgb(0, 0, 0),
            Margin = new Thickness(20, 0, 0, 0),
        };

        Label subTitle = new Label
        {
            Text = "для BPMSoft",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 200,
            HeightRequest = 40,
            TextColor = Color.FromRgb(255, 165, 0),
            Margin = new Thickness(225, 0, 0, 20),
        };

        Entry loginEntry = new Entry
        {
            Placeholder = "Имя пользователя",
            Keyboard = Keyboard.Text,
            WidthRequest = 200,
            HeightRequest = 40,
            TextColor = Color.FromRgb(0, 0, 0),
            BackgroundColor = Color.FromRgba("#DCD7CC"),
            BindingContext = _viewModel,
            Margin = 5,
        };
        // Entry.Text binds two-way by default, so Login follows what is typed. IsEnabled follows
        // IsInputEnabled, so all three entries lock and unlock together.
        loginEntry.SetBinding(IsEnabledProperty, nameof(_viewModel.IsInputEnabled));
        loginEntry.SetBinding(Entry.TextProperty, nameof(_viewModel.Login));

        Entry passwordEntry = new Entry
        {
            Placeholder = "Пароль",
            IsPassword = true,
            WidthRequest = 200,
            HeightRequest = 40,
            TextColor = Color.FromRgb(0, 0, 0),
            BackgroundColor = Color.FromRgba("#DCD7CC"),
            BindingContext = _viewModel,
            Margin = 5,
        };
        passwordEntry.SetBinding(IsEnabledProperty, nameof(_viewModel.IsInputEnabled));
        passwordEntry.SetBinding(Entry.TextProperty, nameof(_viewModel.Password));

        Entry urlEntry = new Entry
        {
            Placeholder = "Адрес сайта",
            Keyboard = Keyboard.Url,
            WidthRequest = 200,
            HeightRequest = 40,
            TextColor = Color.FromRgb(0, 0, 0),
            BackgroundColor = Color.FromRgba("#DCD7CC"),
            BindingContext = _viewModel,
            Margin = 5,
        };
        urlEntry.SetBinding(IsEnabledProperty, nameof(_viewModel.IsInputEnabled));
        urlEntry.SetBinding(Entry.TextProperty, nameof(_viewModel.Url));

        Button loginButton = new Button
        {
            Text = "Войти",
            BackgroundColor = Color.FromArgb("#FACD8F"),
            TextColor = Color.FromRgb(255, 255, 255),
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 4,
            WidthRequest = 150,
            HeightRequest = 50,
            Margin = new Thickness(10),
            BindingContext = _viewModel,
        };
        // Both sign-in buttons bind to IsButtonEnabled, so starting either one disables both until
        // the attempt ends.
        loginButton.SetBinding(IsEnabledProperty, nameof(_viewModel.IsButtonEnabled));

        // Reads the entries' Text directly rather than the view model. The only difference from
        // the domain button below is IsNtlm set to false.
        loginButton.Clicked += async (sender, e) =>
        {
            _viewModel.IsInputEnabled = false;
            _viewModel.IsButtonEnabled = false;
            _viewModel.IsLoadingVisible = true;

            // ProceedLogInAsync handles rejected credentials and preparation errors itself. This
            // catch receives what Auth throws and restores the form the same way.
            try
            {
                await ProceedLogInAsync(new Credentials { Login = loginEntry.Text, Password = passwordEntry.Text, Uri = urlEntry.Text, IsNtlm = false });
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", "Произошла ошибка: " + ex.Message, "Готово");
                Log("Logging failed. Error " + ex.Message + "\n" + ex.StackTrace);
                _viewModel.IsInputEnabled = true;
                _viewModel.IsButtonEnabled = true;
                _viewModel.IsLoadingVisible = false;
            }
        };

        Button ntlmLoginButton = new Button
        {
            Text = "Доменная авторизация",
            BackgroundColor = Color.FromArgb("#FACD8F"),
            TextColor = Color.FromRgb(255, 255, 255),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 4,
            WidthRequest = 200,
            HeightRequest = 30,
            BindingContext = _viewModel,
        };
        ntlmLoginButton.SetBinding(IsEnabledProperty, nameof(_viewModel.IsButtonEnabled));

        // Same flow as the plain button, except that IsNtlm is true when the credentials reach
        // Auth.
        ntlmLoginButton.Clicked += async (sender, e) =>
        {
            _viewModel.IsInputEnabled = false;
            _viewModel.IsButtonEnabled = false;
            _viewModel.IsLoadingVisible = true;

            try
            {
                await ProceedLogInAsync(new Credentials {Login =  loginEntry.Text, Password = passwordEntry.Text, Uri = urlEntry.Text, IsNtlm = true});
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", "Произошла ошибка: " + ex.Message, "Готово");
                Log("Logging by Ntlm failed. Error " + ex.Message + "\n" + ex.StackTrace);
                _viewModel.IsInputEnabled = true;
                _viewModel.IsButtonEnabled = true;
                _viewModel.IsLoadingVisible = false;
            }
        };

        // IsRunning stays true. The indicator is shown and hidden only through IsLoadingVisible.
        ActivityIndicator progressIndicator = new ActivityIndicator
        {
            IsRunning = true,
            BindingContext = _viewModel,
            Color = Color.FromRgb(0, 0, 0),
            WidthRequest = 50,
            HeightRequest = 50,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 0),
        }; 
        progressIndicator.SetBinding(IsVisibleProperty, nameof(_viewModel.IsLoadingVisible));

        // Three equal star columns put every control in the middle one, which centres the form.
        // Only the version label uses the right column, sharing the last row with the indicator.
        Grid layout = new Grid
        {
            Padding = new Thickness(20),
            Background = Colors.White, // Make the Grid itself opaque
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },  // Логотип
                new RowDefinition { Height = GridLength.Auto },  // Надпись "для BPMSoft"
                new RowDefinition { Height = GridLength.Auto },  // Поле ввода логина
                new RowDefinition { Height = GridLength.Auto },  // Поле ввода пароля
                new RowDefinition { Height = GridLength.Auto },  // Ссылка на сайт
                new RowDefinition { Height = GridLength.Auto },  // Кнопка "Войти"
                new RowDefinition { Height = GridLength.Auto},   // Кнопка доменной авторизации
                new RowDefinition { Height = GridLength.Auto },  // Индикатор загрузки
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        // Grid.Add takes the column before the row, so for example title goes to column 1, row 0.
        layout.Add(title, 1, 0);
        layout.Add(subTitle, 1, 1);
        layout.Add(loginEntry, 1, 2);
        layout.Add(passwordEntry, 1, 3);
        layout.Add(urlEntry, 1, 4);
        layout.Add(loginButton, 1, 5);
        layout.Add(ntlmLoginButton, 1, 6);
        layout.Add(progressIndicator, 1, 7);
        Label version = new Label()
        {
            Text = "Версия 0.1",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            TextColor = Color.FromRgb(0, 0, 0),
            Margin = new Thickness(0, 50, 0, 0),
        };

        layout.Add(version, 2, 7);

        // Создаем рамку и устанавливаем её содержимым Grid
        Frame innerFrame = new Frame
        {
            CornerRadius = 15,
            BackgroundColor = Colors.White,
            Padding = new Thickness(20),
            WidthRequest = 400,
            Content = layout
        };
        // The outer frame wraps the white inner frame with an orange border and wide padding.
        Frame frame = new Frame
        {
            BorderColor = Colors.Orange,
            Background = Colors.WhiteSmoke,
            Padding = new Thickness(50),
            CornerRadius = 10,
            Content = innerFrame
        };

        // Устанавливаем содержимым страницы рамку
        Content = frame;
    }

    /// <summary>
    /// Each call replaces _userDataService with a fresh result from Auth. On success the rest of
    /// the page flow continues on ActivitiesPage. On failure the user is left on this form with the
    /// controls unlocked.
    /// </summary>
    private async Task ProceedLogInAsync(Credentials credentials)
    {
        // Auth is called without await. A null result means rejected credentials and goes to the
        // else branch, while an exception from Auth propagates to the caller's catch.
        _userDataService = _authUtils.Auth(credentials.Login, credentials.Password, credentials.Uri, credentials.IsNtlm);

        if (_userDataService != null)
        {
            try
            {
                // Both settings are fetched first because LoggingService is built from
                // Settings.LogPath and Settings.IsLogEnabled. The later steps also receive the
                // already filled service.
                _userDataService.UserSettings = await _userDataService.GetUserSettingsAsync();
                _userDataService.Settings = await _userDataService.GetInformerSettingsAsync();
                _userDataService.LoggingService = new LoggingService(_userDataService.Settings.LogPath, _userDataService.Settings.IsLogEnabled);
                _userDataService.NotificationService.InitNotification(_userDataService);
                _webSocketService.CreateWebSocket(_userDataService);
                InformerSettingsUtils.PrepareApplication(_userDataService);
                // Navigation happens only after every preparation step has succeeded. Any
                // exception above lands in the catch, which keeps the user on the login form.
                await ChangePageAsync(new ActivitiesPage(_userDataService));
            }
            catch (Exception e)
            {
                await DisplayAlert("Ошибка", "При подготовке приложения произошла ошибка. Текст ошибки: " + e.Message, "Готово");
                Log("While preparing app, something went wrong: " + e.Message + "\n" + e.StackTrace);
                _viewModel.IsInputEnabled = true;
                _viewModel.IsButtonEnabled = true;
                _viewModel.IsLoadingVisible = false;
            }
        }
        else
        {
            // Rejected credentials unlock the form and show a message without throwing, so the
            // callers' catch blocks do not run for this case.
            _viewModel.IsInputEnabled = true;
            _viewModel.IsButtonEnabled = true;
            _viewModel.IsLoadingVisible = false;

            Log("Logging failed. Login or password incorrected.");
            await DisplayAlert("Ошибка", "Неправильны логин или пароль. Проверьте правильность данных и повторите попытку еще раз.", "Готово");
        }
    }

    /// <summary>
    /// Sets up the tray with the signed-in user's service and calls ResetPage on the view model. It
    /// then shows the next page modally, leaving this page beneath it on the modal stack.
    /// </summary>
    public async Task ChangePageAsync(ContentPage contentPage)
    {
        SetupTrayIcon();
        this._viewModel.ResetPage();
        await this.Navigation.PushModalAsync(contentPage);
    }

    private void Log(string message)
    {
        // Appends to informer.log in the system temp folder, creating the file if it is absent.
        // This works even before settings are loaded, unlike the LoggingService configured during
        // preparation.
        string logFilePath = Path.Combine(Path.GetTempPath(), "informer.log");
        File.AppendAllText(logFilePath, message + Environment.NewLine);
    }

    private void SetupTrayIcon()
    {
        var trayService = ServiceProvider.GetService<ITrayService>();
        // The null-conditional call skips tray setup when GetService returns nothing.
        trayService?.Initialize(_userDataService); // Initialize the tray icon
    }
}
