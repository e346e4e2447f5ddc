using System.Globalization;

namespace InformerNew.Converters
{
	/// <summary>
	/// Writes a DateTime as ru-RU long date with short time ("f"), whatever the system culture is.
	/// </summary>
	public class CultureAwareDateTimeConverter : IValueConverter
	{
		static readonly CultureInfo _cultureInfo = new CultureInfo("ru-RU");

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is DateTime date ? date.ToString("f", _cultureInfo) : value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
