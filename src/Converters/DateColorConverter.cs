using System.Globalization;

namespace InformerNew.Converters
{
	/// <summary>
	/// Colours a task by its DueDate: overdue tasks in one colour, upcoming ones in another.
	/// </summary>
	public class DateColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is DateTime dueDate && dueDate < DateTime.Now ? Colors.LightPink : Colors.White;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
