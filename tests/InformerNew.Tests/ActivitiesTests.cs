using System.Reflection;
using InformerNew.Services;
using UIKit;

namespace InformerNew.Tests
{
	public class ActivitiesTests : IDisposable
	{
		readonly Crm _crm = new();
		readonly Informer _informer;
		/// <summary>
		/// The alert raised right after sign-in; ChangesOnTheServerRaiseNotifications checks its
		/// text.
		/// </summary>
		readonly string _firstAlert;

		public ActivitiesTests()
		{
			_informer = new Informer(_crm);
			_informer.SignIn(_crm);
			_informer.WaitFor("[screen] ActivitiesPage");
			_firstAlert = _informer.WaitFor("[alert]");
		}

		public void Dispose() => _informer.Dispose();

		[Fact]
		public void ListShowsOwnActivitiesByDueDateAndFollowsTheServer()
		{
			var rows = _informer.Show();
			// The first four lines are one row: title, start, end and its button. #FFB6C1 is
			// Colors.LightPink, which DateColorConverter gives a DueDate already past, and #FFFFFF
			// is white, for a later one. Formatted dates may contain U+202F, a narrow no-break
			// space, so it is replaced before comparing.
			Assert.Equal(new List<string>
			{
				"row #FFB6C1: label \"Позвонить клиенту\"",
				"row #FFB6C1: label \"Дата начала: понедельник, 3 ноября 2025 г. 09:30\"",
				"row #FFB6C1: label \"Дата завершения: понедельник, 3 ноября 2025 г. 10:00\"",
				"row #FFB6C1: button \"Открыть в BPMSoft\"",
			}, rows.Take(4).Select(row => row.Replace('\u202F', ' ')));
			Assert.Equal(["Позвонить клиенту", "Отправить счёт", "Встреча с партнёром", "Подготовить договор"], Titles(rows));
			// rows[8] is the third row's title; white there, with the first two rows pink, matches
			// the two overdue tasks in the first alert.
			Assert.Equal("row #FFFFFF: label \"Встреча с партнёром\"", rows[8]);
			// The settings button lies outside the list, so its line has no row prefix.
			Assert.Equal("button \"Настройки логирования\"", rows.Last());
			var list = Application.Current.Windows[0].Navigation.ModalStack.Last().GetVisualTreeDescendants().OfType<ListView>().Single();
			// A fresh row is built from the ItemTemplate through the dispatcher, so it is made on
			// the loop thread that runs the UI. Each control must be a direct child placed within
			// the grid's declared rows and columns.
			var row = (Grid)Application.Current.Dispatcher.DispatchAsync(() => ((ViewCell)list.ItemTemplate.CreateContent()).View).Result;
			Assert.All(row.Children.Cast<Element>(), control =>
				Assert.True(control.Parent == row && Grid.GetRow(control) < row.RowDefinitions.Count && Grid.GetColumn(control) < row.ColumnDefinitions.Count));

			// A task due in 2029 sorts between the remaining ones by due date, and removing the
			// first data entry drops "Позвонить клиенту".
			_crm.AddActivity("Согласовать смету", new DateTime(2029, 5, 1));
			_crm.Edit(data => data["activities"].AsArray().RemoveAt(0));
			Thread.Sleep(2500);
			Assert.Equal(["Отправить счёт", "Согласовать смету", "Встреча с партнёром", "Подготовить договор"], Titles(_informer.Show()));

			_crm.Edit(data => data["activities"].AsArray().RemoveAt(1));
			Thread.Sleep(2000);
			// ItemsSource is captured after the list has taken in the removal. It must still be
			// the same object 1.5 s later, when the server has not changed, and it must hold 4 - 1
			// = 3 activities.
			var shown = list.ItemsSource;
			Thread.Sleep(1500);
			Assert.Same(shown, list.ItemsSource);
			Assert.Equal(3, shown.Cast<object>().Count());
		}

		[Fact]
		public void ChangesOnTheServerRaiseNotifications()
		{
			// The first alert counts 2 overdue tasks. A task due in 2031 is reported as 1 new; a
			// task due in 2024 gives 1 new and 3 overdue, the earlier 2 plus this one.
			Assert.Equal("[alert] Активности | У вас есть 2 просроченных задач. | Отложить напоминание", _firstAlert);
			_crm.AddActivity("Новая задача", new DateTime(2031, 1, 1));
			Assert.Equal("[alert] Активности | У вас есть 1 новых задач. | Отложить напоминание", _informer.WaitFor("[alert]"));
			_crm.AddActivity("Просроченная задача", new DateTime(2024, 1, 1));
			Assert.Equal("[alert] Активности | У вас есть 1 новых задач и 3 просроченных. | Отложить напоминание", _informer.WaitFor("[alert]"));
		}

		[Fact]
		public void ReminderTimerRunsEveryTimerValueHourWithTheCurrentCount()
		{
			var timer = (LoopTimer)typeof(TimerService).GetField("_notificationTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Assert.True(timer.IsRunning);
			Assert.Equal(TimeSpan.FromHours(1), timer.Interval);
			Application.Current.Dispatcher.Dispatch(timer.Fire);
			Assert.Equal("[alert] Просроченные активности | У вас есть 2 не выполненых активностей! | Отложить", _informer.WaitFor("[alert]"));
			_crm.AddActivity("Просроченная задача", new DateTime(2024, 1, 1));
			// Waiting for this alert ensures the app has loaded the added task before the next
			// tick, so the count goes from 2 to 3.
			_informer.WaitFor("[alert] Активности");
			Application.Current.Dispatcher.Dispatch(timer.Fire);
			Assert.Equal("[alert] Просроченные активности | У вас есть 3 не выполненых активностей! | Отложить", _informer.WaitFor("[alert] Просроченные"));
		}

		[Fact]
		public void RowButtonOpensThatActivityInTheCrm()
		{
			// The trailing 2 picks the second button with this text, so the second row's activity
			// id ends the address.
			_informer.Type("click Открыть в BPMSoft 2");
			Assert.Equal($"[browser] {_crm.Url}/0/Nui/ViewModule.aspx#CardModuleV2/ActivityPageV2/edit/a1000000-0000-4000-8000-000000000003", _informer.WaitFor("[browser]"));
		}

		[Fact]
		public void LoggingSettingsAreSavedLocallyAndOnTheServer()
		{
			var folder = Directory.CreateDirectory(Path.Combine(_crm.Folder, "logs")).FullName;
			_informer.Type("click Настройки логирования");
			_informer.WaitFor("[screen] ContentPage");
			Assert.Contains("button \"Сохранить\" disabled", _informer.Show());
			// The extra line answers the folder picker; a folder that does not exist cancels the
			// pick, so Сохранить stays disabled.
			_informer.Type("click Выбрать папку", Path.Combine(folder, "missing"));
			Assert.Contains("button \"Сохранить\" disabled", _informer.Show());
			_informer.Type("click Выбрать папку", folder, "toggle");
			Assert.Contains("switch on", _informer.Show());
			_informer.Type("click Сохранить");
			_informer.WaitFor("[screen] ActivitiesPage");

			// The saved settings are checked on both sides: in the server's data file and in the
			// signed-in session's LoggingService.
			var settings = _crm.Read()["users"][0]["settings"];
			Assert.Equal((folder, true), ((string)settings["LogPath"], (bool)settings["IsLogEnabled"]));
			var logging = _informer.Session().LoggingService;
			Assert.Equal((folder, true), (logging.LogPath, logging.IsEnabled));

			_informer.Type("click Настройки логирования", "click Выбрать папку", folder);
			_informer.Show();
			var page = (ContentPage)Application.Current.Windows[0].Navigation.ModalStack.Last();
			Application.Current.Dispatcher.Dispatch(() => page.GetVisualTreeDescendants().OfType<Entry>().First().Text = "");
			_informer.Type("click Сохранить");
			Assert.Equal("[alert] Ошибка | При сохранении произошла ошибка. | Готово", _informer.WaitFor("[alert] Ошибка"));
			_informer.WaitFor("[screen] ActivitiesPage");

			_crm.Edit(data => data["users"].AsArray().RemoveAt(0));
			_informer.Type("click Настройки логирования", "click Выбрать папку", folder, "click Сохранить");
			Assert.Equal("[alert] Ошибка | При сохранении произошла ошибка. | Готово", _informer.WaitFor("[alert] Ошибка"));
			_informer.WaitFor("[screen] ActivitiesPage");
		}

		/// <summary>
		/// Each row takes four lines, so every fourth line that starts with "row" is a title; the
		/// title is the text between its first pair of quotes.
		/// </summary>
		static List<string> Titles(List<string> rows) =>
			rows.Where((row, i) => i % 4 == 0 && row.StartsWith("row")).Select(row => row.Split('"')[1]).ToList();
	}
}
