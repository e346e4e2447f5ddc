/*
 * Drives the sign-in form end to end through typed commands and checks several things: the printed
 * controls, alerts, the saved credentials file and, by reflection, MainPage's private session and
 * view model. Several tests edit the CRM data mid-run to make sign-in fail and then succeed.
 */
using System.Reflection;
using InformerNew.ViewModel;
using Newtonsoft.Json.Linq;

namespace InformerNew.Tests
{
	public class SignInTests
	{
		readonly Crm _crm = new();

		[Fact]
		public void StartShowsTheFixedWindowAndTheSignInFormAndQuitEndsTheProgram()
		{
			List<string> form;
			using (var informer = new Informer(_crm))
			{
				// The window and screen events come before any command is typed.
				Assert.Equal("[window] 1000x700", informer.WaitFor("[window]"));
				Assert.Equal("[screen] MainPage", informer.WaitFor("[screen]"));
				informer.Type("type Имя пользователя=anna");
				// Show only after the login line, so the entry reads back as "anna".
				form = informer.Show();
			}
			Assert.Equal(new List<string>
			{
				"label \"Informer\"",
				"label \"для BPMSoft\"",
				"entry \"Имя пользователя\" = \"anna\"",
				"entry \"Пароль\" = \"\"",
				"entry \"Адрес сайта\" = \"\"",
				"button \"Войти\"",
				"button \"Доменная авторизация\"",
				"spinner hidden",
				"label \"Версия 0.1\"",
			}, form);
		}

		[Fact]
		public void SignInLocksTheFormSavesTheCredentialsAndOpensTheActivities()
		{
			using var informer = new Informer(_crm);
			informer.SignIn(_crm);
			// The show command is queued right behind the click, so it captures the form while
			// sign-in is still running.
			var locked = informer.Show();
			informer.WaitFor("[screen] ActivitiesPage");

			Assert.Contains("entry \"Пароль\" = \"anna-pass\" disabled", locked);
			Assert.Contains("button \"Доменная авторизация\" disabled", locked);
			Assert.Contains("spinner shown", locked);
			var session = informer.Session();
			Assert.Equal("Анна Смирнова", session.UserSettings.CurrentContact.Name);
			Assert.Equal(1, session.Settings.TimerValueHour);
			var saved = JObject.Parse(File.ReadAllText(Informer.CredentialsFile(_crm)));
			Assert.Equal("anna", (string)saved["Login"]);
			Assert.False((bool)saved["IsNtlm"]);
			// After success the form fields are cleared and the button is enabled again.
			var form = (MainPageViewModel)typeof(MainPage).GetField("_viewModel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Application.Current.Windows[0].Page);
			Assert.Equal(("", "", "", true, false), (form.Login, form.Password, form.Url, form.IsButtonEnabled, form.IsLoadingVisible));
		}

		[Fact]
		public void WrongPasswordAndEmptyAddressAreReportedAndTheFormCanBeRetried()
		{
			using var informer = new Informer(_crm);
			informer.SignIn(_crm, password: "wrong");
			Assert.Equal("[alert] Ошибка | Неправильны логин или пароль. Проверьте правильность данных и повторите попытку еще раз. | Готово", informer.WaitFor("[alert]"));
			Assert.Contains("button \"Войти\"", informer.Show());

			// An empty address makes sign-in fail with a generic error, and the login survives the
			// failure.
			informer.Type("type Адрес сайта=", "click Войти");
			Assert.StartsWith("[alert] Ошибка | Произошла ошибка: ", informer.WaitFor("[alert]"));
			Assert.Contains("entry \"Имя пользователя\" = \"anna\"", informer.Show());
			// No credentials are saved after a failed sign-in.
			Assert.False(File.Exists(Informer.CredentialsFile(_crm)));

			var settings = _crm.Read()["users"][0]["settings"];
			// Removing the first user's settings makes the preparation step fail after login.
			_crm.Edit(data => data["users"][0].AsObject().Remove("settings"));
			informer.SignIn(_crm);
			Assert.StartsWith("[alert] Ошибка | При подготовке приложения произошла ошибка.", informer.WaitFor("[alert]"));
			Assert.Contains("button \"Войти\"", informer.Show());

			// DeepClone is needed because the saved node still belongs to the old tree.
			_crm.Edit(data => data["users"][0]["settings"] = settings.DeepClone());
			informer.Type("click Войти");
			informer.WaitFor("[screen] ActivitiesPage");
		}

		[Fact]
		public void DomainSignInSavesNtlmCredentials()
		{
			using var informer = new Informer(_crm);
			informer.SignIn(_crm, button: "Доменная авторизация");
			informer.WaitFor("[screen] ActivitiesPage");
			Assert.True((bool)JObject.Parse(File.ReadAllText(Informer.CredentialsFile(_crm)))["IsNtlm"]);
		}

		[Fact]
		public void SavedCredentialsSignInAtTheNextStart()
		{
			using (var first = new Informer(_crm))
			{
				first.SignIn(_crm);
				first.WaitFor("[screen] ActivitiesPage");
			}
			using (var informer = new Informer(_crm))
			{
				var form = informer.Show();
				// At the next start the saved credentials sign in by themselves, so the form shows
				// locked right away.
				Assert.Contains("button \"Войти\" disabled", form);
				Assert.Contains("spinner shown", form);
				informer.WaitFor("[screen] ActivitiesPage");
			}

			var saved = File.ReadAllText(Informer.CredentialsFile(_crm));
			// The saved address is rewritten to a port where no server was started, so the
			// automatic sign-in fails and the form comes back.
			File.WriteAllText(Informer.CredentialsFile(_crm), saved.Replace(_crm.Url, "http://127.0.0.1:9"));
			using var unreachable = new Informer(_crm);
			Assert.StartsWith("[alert] Ошибка | Произошла ошибка: ", unreachable.WaitFor("[alert]"));
			Assert.Contains("button \"Войти\"", unreachable.Show());
		}

		[Fact]
		public void UserWithoutSettingsOnThePageSignsInThroughTheScriptsEndpoint()
		{
			using var informer = new Informer(_crm);
			informer.SignIn(_crm, "boris", "boris-pass");
			informer.WaitFor("[screen] ActivitiesPage");
			var session = informer.Session();
			// This user has no settings on the page, so sign-in goes through the scripts endpoint
			// and still yields a contact and a websocket address.
			Assert.False(session.IsFramework);
			Assert.Equal("Борис Орлов", session.UserSettings.CurrentContact.Name);
			Assert.StartsWith("ws://127.0.0.1:", session.UserSettings.WebSocketServiceUrl);
		}
	}
}
