/*
 * Polls activities every second through ActivityUtils, compares each fetch with the previous list,
 * raises notifications about new or overdue items, and rebinds the list view only when a change
 * was counted. The constructor builds a two-row grid holding the list and a settings bar, stores
 * the page on the shared UserDataService, and starts the polling timer. The settings button opens
 * a modal page whose choices are written to the settings, to the logging service and through
 * HttpClientServices.
 */
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using CommunityToolkit.Maui.Storage;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using InformerNew.Services;
using InformerNew.View;
using InformerNew.Utils;

namespace InformerNew.Pages;




public class ActivitiesPage : ContentPage
{
    IDispatcherTimer _activityTimer;
    IDispatcherTimer _notificationTimer;
    IDispatcherTimer _notificationPostponeTimer;
    /// <summary>
    /// Set by GetActivitiesAsync when a fetch differs from the previous one, then cleared at the
    /// end of the same call.
    /// </summary>
    bool _needReload;
   
    ActivityUtils _activityUtils;
    UserDataService _userDataService;
    ListView _resultsListView;
    /// <summary>
    /// Last fetched list, sorted by DueDate; stays null until the first fetch finishes.
    /// </summary>
    List<GetActivitiesResult> _activities;
    
    public bool isActivityMode = true;
    public ActivitiesPage(UserDataService userDataService)
    {
        _userDataService = userDataService;
        _userDataService.CurrentPage = this;
        _activityUtils = new ActivityUtils(_userDataService);
        _resultsListView = ActivityListView.GetActivityListView(_userDataService);


        Background = Colors.WhiteSmoke;
        
        var resultsStackLayout = new StackLayout
        {
            Children = { _resultsListView },
            Margin = new Thickness(10)
        };

      

        var settingsButton = new Button
        {
            Text = "Настройки логирования",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };

        settingsButton.Clicked += OnSettingsButtonClicked;

        var settingsStackLayout = new StackLayout
        {
            Children = { settingsButton },
            BackgroundColor = Colors.LightGray, 
            Padding = new Thickness(10),        
            HorizontalOptions = LayoutOptions.FillAndExpand, 
            VerticalOptions = LayoutOptions.Center  
        };

 
        var grid = new Grid();
        // Star heights split the page 9:1, so the list takes nine tenths of the height and the
        // settings bar one tenth.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        
        Grid.SetRow(resultsStackLayout, 0); 
        grid.Children.Add(resultsStackLayout);

        Grid.SetRow(settingsStackLayout, 1); 
        grid.Children.Add(settingsStackLayout);

        
        Content = grid;


        // The timer comes from the application dispatcher, so Tick runs on the UI thread.
        _activityTimer = Application.Current.Dispatcher.CreateTimer();
        _activityTimer.Interval = TimeSpan.FromSeconds(1);
        _activityTimer.Tick += (sender, e) =>
        {
            // The task is discarded, so a tick does not wait for the previous fetch to finish.
            _ = GetActivitiesAsync();
            
        };
        _activityTimer.Start();
        

        // The timed notification is shown only when the settings hold a non-empty Id.
        if (_userDataService.Settings.Id != Guid.Empty)
        {
            _userDataService.NotificationService.ShowTimedNotification();

        }


    }
    private void ActivitiesPage_Destroying(object sender, EventArgs e)
    {
       
    }

    /// <summary>
    /// Builds a new settings page on every click; its controls are locals captured by the handlers
    /// below.
    /// </summary>
    private async void OnSettingsButtonClicked(object sender, EventArgs e)
    {

        Color pageBackgroundColor = Color.FromArgb("#F5E7E1");
        // Read-only, so the path can change only through the folder picker; it starts from the
        // saved LogPath.
        var pathEntry = new Entry
        {
            Placeholder = "Пожалуйста, укажите местоположение, куда следует сохранить файл с журналом событий.",
            BackgroundColor = pageBackgroundColor,
            TextColor = Colors.Black,
            Text = _userDataService.Settings.LogPath,
            HeightRequest = 10,
            
            IsReadOnly = true
        };

        var browseButton = new Button
        {
            Text = "Выбрать папку",
            TextColor = Colors.Black,
            BackgroundColor = pageBackgroundColor,
            Margin = 20,
            WidthRequest = 150,
            HorizontalOptions = LayoutOptions.Start
        };

        var loggingLabel = new Label
        {
            Text = "Включить логирование",
            TextColor = Colors.Black
        };

        var loggingSwitch = new Switch
        {
            IsToggled = _userDataService.Settings.IsLogEnabled, // инициализация состояния в зависимости от переменной
            ThumbColor = Colors.Black // цвет ползунка
        };

        var loggingStackLayout = new StackLayout
        {
            Padding = new Thickness(20),
            BackgroundColor = Colors.White,
            Children = { loggingLabel, loggingSwitch }
        };

        // Save starts disabled and is enabled only after a successful folder pick, so toggling the
        // switch alone cannot be saved.
        var saveButton = new Button
        {
            Text = "Сохранить",
            TextColor = Colors.Black,
            BackgroundColor = pageBackgroundColor,
            WidthRequest = 110,
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Start
        };

        var backButton = new Button
        {
            Text = "Назад",
            TextColor = Colors.Black,
            BackgroundColor = pageBackgroundColor,
            WidthRequest = 100,
            Margin = new Thickness(10,0,10,0), 
            HorizontalOptions = LayoutOptions.Start,
        };
        browseButton.Clicked += async (s, args) =>
        {

            var result = await FolderPicker.PickAsync();
            // A cancelled or failed pick leaves the path and the Save button as they were.
            if (result.IsSuccessful)
            {
                pathEntry.Text = result.Folder.Path;
                pathEntry.TextColor = Colors.Black;
                saveButton.IsEnabled = true;
            }
        };

        var buttonsLayout = new StackLayout
        {
            Padding = new Thickness(20),
            BackgroundColor = Colors.White,
            Orientation = StackOrientation.Horizontal,
            Children = { saveButton, backButton }
        };

        saveButton.Clicked += async (s, args) =>
        {
            // The settings and the logging service are updated before persisting, so a failed
            // SaveLogSettings still leaves the new values in memory; the alert is shown and the
            // modal closes either way.
            _userDataService.Settings.IsLogEnabled = loggingSwitch.IsToggled; 
            _userDataService.Settings.LogPath = pathEntry.Text;

            _userDataService.LoggingService.IsEnabled = loggingSwitch.IsToggled;
            _userDataService.LoggingService.LogPath = pathEntry.Text;

            if (!_userDataService.HttpClientServices.SaveLogSettings(loggingSwitch.IsToggled, pathEntry.Text))
            {
                await DisplayAlert("Ошибка", "При сохранении произошла ошибка.", "Готово");
            }


            await Navigation.PopModalAsync();
        };

        backButton.Clicked += async (s, args) =>
        {
            await Navigation.PopModalAsync();
        };

        var mainLayout = new StackLayout
        {
            Padding = new Thickness(20),
            BackgroundColor = Colors.White, 
            Children =
        {
            new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { pathEntry, browseButton}
            },
            loggingStackLayout,
            buttonsLayout
        }
        };

        var settingsPage = new ContentPage
        {
            Content = mainLayout
        };

        await Navigation.PushModalAsync(settingsPage);
    }



    /// <summary>
    /// Fetches the current activities, counts new and overdue ones against the stored list,
    /// notifies the user and replaces the stored list.
    /// </summary>
    private async Task GetActivitiesAsync()
    {
       

        var activities = await _activityUtils.GetActivitiesAsync();
        int newTasksCount = 0;
        bool someChanges = false;

        // On the first fetch there is nothing to compare; the count check below still marks it as
        // a change.
        if (_activities != null)
        {
            foreach (var activity in activities)
            {
                // Items are matched by Id only, so an existing item with changed fields is not
                // counted as new.
                var activityInList = _activities.Find(x => x.Id == activity.Id);
                
                if (activityInList == null)
                { 
                    someChanges = true;
                    newTasksCount++;
                }
                else
                {
                    // An already known item past its due date counts as a change on every tick, so
                    // while anything is overdue the list is rebound each second.
                    if(DateTime.Now > activity.DueDate)
                        someChanges = true;
                }
            }
        }
       
        // With no previous list the right side is null and the comparison is true, so the first
        // fetch always reloads; a removal is caught by the count, for example 5 stored and 4
        // fetched.
        if(activities.Count != _activities?.Count || someChanges)
        {
            _needReload = true;
        }

        List<GetActivitiesResult> activitiesSorted = new List<GetActivitiesResult>();
        // Ascending DueDate puts the earliest and overdue items first.
        foreach(var x in activities.OrderBy(x=>x.DueDate))
        {
            activitiesSorted.Add(x);
        }

        int expiredActivitiesCount = activitiesSorted.Where(x => x.DueDate < DateTime.Now).Count();
        if (_userDataService.CountOfExpiredActivities != expiredActivitiesCount || newTasksCount>0)
        {
            // Only the overdue count changed: report overdue items and store the new count.
            if ( (_userDataService.CountOfExpiredActivities != expiredActivitiesCount) && newTasksCount == 0)
            {                
                _userDataService.NotificationService.ShowNotificationAsync("Активности", $"У вас есть {expiredActivitiesCount} просроченных задач.", "Отложить напоминание");
                _userDataService.CountOfExpiredActivities = expiredActivitiesCount;
            }
            else if(newTasksCount != 0 && _userDataService.CountOfExpiredActivities == expiredActivitiesCount)
            {
                _userDataService.NotificationService.ShowNotificationAsync("Активности", $"У вас есть {newTasksCount} новых задач.", "Отложить напоминание");
            }
            else if ((_userDataService.CountOfExpiredActivities != expiredActivitiesCount) || newTasksCount > 0)
            {
                _userDataService.NotificationService.ShowNotificationAsync("Активности", $"У вас есть {newTasksCount} новых задач и {expiredActivitiesCount} просроченных.", "Отложить напоминание");
                _userDataService.CountOfExpiredActivities = expiredActivitiesCount;
            }
        }

        // The sorted list becomes the baseline for the next tick's comparison.
        _activities = activitiesSorted;

        // The view gets the new list only when the fetch counted a change, so an unchanged list
        // keeps its scroll position and selection.
        if (_needReload)
            _resultsListView.ItemsSource = _activities;

        // Cleared so the next tick reloads only if it finds a change of its own.
        _needReload = false;
    }

    
}
