/*
 * Keeps the sign-in form's entries and lock flags as properties whose setters raise
 * PropertyChanged under their own names, so bound controls refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace InformerNew.ViewModel
{
	/// <summary>
	/// The sign-in form's state; the entries and buttons of MainPage are bound to it.
	/// </summary>
	public class MainPageViewModel : INotifyPropertyChanged
	{
		string _login;
		string _password;
		string _url;
		/// <summary>
		/// These starting values match what ResetPage restores, except that the entries start null
		/// rather than empty.
		/// </summary>
		bool _isInputEnabled = true;
		bool _isButtonEnabled = true;
		bool _isLoadingVisible;

		public event PropertyChangedEventHandler PropertyChanged;

		public string Login { get => _login; set => Set(ref _login, value); }
		public string Password { get => _password; set => Set(ref _password, value); }
		public string Url { get => _url; set => Set(ref _url, value); }
		public bool IsInputEnabled { get => _isInputEnabled; set => Set(ref _isInputEnabled, value); }
		public bool IsButtonEnabled { get => _isButtonEnabled; set => Set(ref _isButtonEnabled, value); }
		public bool IsLoadingVisible { get => _isLoadingVisible; set => Set(ref _isLoadingVisible, value); }

		/// <summary>
		/// Clears the entered data and unlocks the form.
		/// </summary>
		public void ResetPage()
		{
			// Assigning through the properties, not the fields, notifies every bound control.
			Login = string.Empty;
			Password = string.Empty;
			Url = string.Empty;
			IsInputEnabled = true;
			IsButtonEnabled = true;
			IsLoadingVisible = false;
		}

		/// <summary>
		/// Raises PropertyChanged even when the value is unchanged; CallerMemberName supplies the
		/// caller's name, e.g. "Password".
		/// </summary>
		void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
