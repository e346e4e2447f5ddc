/*
 * Builds a list view whose cells show an activity's title, start date and due date, plus a button
 * that opens the activity's edit page on the server in the browser. Each row binds to a
 * GetActivitiesResult, and the row background is derived from DueDate by DateColorConverter.
 */
using CommunityToolkit.Maui.Views;
using InformerNew.Converters;
using InformerNew.Services;
using InformerNew.Utils;
using InformerNew.ViewModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Text;
using System.Globalization;
using ListView = Microsoft.Maui.Controls.ListView;

namespace InformerNew.View
{
	public static class ActivityListView
	{
		public static ListView GetActivityListView(UserDataService userDataService)
		{
			var listView = new ListView()
			{
				BackgroundColor = Microsoft.Maui.Graphics.Colors.WhiteSmoke,
				SeparatorVisibility = SeparatorVisibility.None,
				HasUnevenRows = true,
				ItemTemplate = new DataTemplate(() =>
				{
					var customViewCell = new ViewCell();
					// There are three auto-height rows, one each for the title, start date and due
					// date.
					var grid = new Grid()
					{
						RowDefinitions =
							{
								new RowDefinition { Height = GridLength.Auto },
								new RowDefinition { Height = GridLength.Auto },
								new RowDefinition { Height = GridLength.Auto }
							},
						ColumnDefinitions =
							{
								new ColumnDefinition { Width = GridLength.Star }, // Первая колонка занимает оставшееся пространство
                            new ColumnDefinition { Width = GridLength.Auto }  // Вторая колонка занимает минимальное пространство
                        }
					};
					var titleLabel = new Label()
					{
						Shadow = new Shadow
						{
							Offset = new Point(1, 1)
						},
						FontSize = 20,
					};
					titleLabel.SetBinding(Label.TextProperty, "Title");
					grid.Add(titleLabel, 0, 0);
					var startDateLabel = new Label
					{
						Shadow = new Shadow
						{
							Opacity = 10,
							Offset = new Point(1, 1)
						},
					};
					startDateLabel.SetBinding(Label.TextProperty, new Binding("StartDate", converter: new CultureAwareDateTimeConverter(), stringFormat: "Дата начала: {0:f}"));
					grid.Add(startDateLabel, 0, 1);
					var endTimeLabel = new Label
					{
						Shadow = new Shadow
						{
							Opacity = 1,
							Offset = new Point(1, 1)
						},
					};
					endTimeLabel.SetBinding(Label.TextProperty, new Binding("DueDate", converter: new CultureAwareDateTimeConverter(), stringFormat: "Дата завершения: {0:f}"));
					grid.Add(endTimeLabel, 0, 2);
					var btn = new Button
					{
						Text = "Открыть в BPMSoft",
						WidthRequest = 200,
						HorizontalOptions = LayoutOptions.End
					};
					// The cell's BindingContext is read at click time, so a reused cell opens the
					// item it currently shows; any other context type does nothing.
					btn.Clicked += async (object sender, EventArgs e) =>
					{
						var activity = customViewCell.BindingContext as GetActivitiesResult;
						if (activity is not null)
						{
							// The URL is formed from the base address, the fixed card route and
							// the activity Id in hyphenated form.
							await Browser.OpenAsync(userDataService.BpmUrl + "/0/Nui/ViewModule.aspx#CardModuleV2/ActivityPageV2/edit/" + activity.Id.ToString());
						}
					};
					// Row 2, column 1 places the button beside the due date.
					grid.Add(btn, 1, 2);
					var titleStackLayout = new StackLayout()
					{
						Padding = 10
					};
					grid.Padding = new Thickness(10);
					grid.Margin = new Thickness(0, 5, 0, 5);
					// The background is bound to DueDate, so each row's colour follows its own due
					// date through the converter.
					grid.SetBinding(Microsoft.Maui.Controls.Grid.BackgroundColorProperty, new Binding("DueDate", converter: new DateColorConverter()));
					customViewCell.View = grid;
					return customViewCell;
				})
			};
			return listView;
		}
	}
}
