/*
 * Holds the session and per-user state after login: server address, CSRF token, cookies, the
 * shared HttpClientServices, settings, services and the current page. The constructor wires up the
 * HTTP client with the login cookies and token, resolves the notification service from the app
 * container and hands the credentials over to be saved. GetUserSettingsAsync fetches an initial
 * page and parses the current contact and service URL out of it, switching endpoints once if
 * parsing fails. ClearData resets everything except LoggingService.
 */
using InformerNew.Services.Credentials;
using InformerNew.Utils;
using Microsoft.Maui.ApplicationModel.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace InformerNew.Services
{
	public class UserDataService
	{
		public string BpmUrl { get; set; }
		public string CsrfToken { get; set; }
		/// <summary>
		/// Selects the page that GetInitPageAsync requests; it starts as true and becomes false
		/// once the first page fails to parse.
		/// </summary>
		public bool IsFramework { get; set; } = true;
		public int CountOfExpiredActivities { get; set; }
		public HttpClientServices HttpClientServices { get; set; }
		public CookieContainer Cookies { get; set; }
		public BpmUserSettings UserSettings { get; set; }
		public INotificationService NotificationService { get; set; }
		public InformerSettings Settings { get; set; }
        public CredentialsService CredentialsService { get; set; }
		public Pages.ActivitiesPage CurrentPage {  get; set; }
		public LoggingService LoggingService { get; set; }

		#region Init

		public UserDataService(string token, CookieContainer cookieContainer, Credentials.Credentials credentials)
		{
			CsrfToken = token;
			Cookies = cookieContainer;
			BpmUrl = credentials.Uri;
			HttpClientServices = new HttpClientServices(cookieContainer, token, credentials.Uri);
			// The lookup goes through the container built in MauiProgram, so it needs the app to
			// be running.
			NotificationService = ServiceProvider.GetService<INotificationService>();
			CredentialsService = new CredentialsService();
			CredentialsService.SaveCredentials(credentials);
		}

		public async Task<InformerSettings> GetInformerSettingsAsync()
		{
            // Response is null when the call failed, in which case the next line throws
            // NullReferenceException.
            var settings = (await HttpClientServices.GetRequestAsync<InformerSettingsDto>("/0/rest/ValmevioInformerSettingsService/GetSettingsByUser")).Response;
            return settings.GetSettingsByUserResult;
		}


        public async Task<BpmUserSettings> GetUserSettingsAsync()
		{
			try
			{
                var html = await GetInitPageAsync(IsFramework);
                return ParseUserSettings(html);
			}
			catch (Exception ex)
			{
				// ParseUserSettings raises this when a marker is missing: IndexOf returns -1,
				// which the next IndexOf rejects. The other endpoint is then tried once, and a
				// second failure propagates.
				if (ex.GetType() == typeof(ArgumentOutOfRangeException))
				{
					IsFramework = false;
					var html = await GetInitPageAsync(IsFramework);
					return ParseUserSettings(html);
				}
				// Any other exception, such as a page that could not be fetched, goes to the caller.
				throw;
			}
		}

		#endregion

		private BpmUserSettings ParseUserSettings(string html)
		{
			var sysValuesStart = html.IndexOf("var sysValues = ", StringComparison.Ordinal);
			var sysValuesEnd = html.IndexOf(";", sysValuesStart, StringComparison.Ordinal);
			// 16 is the length of "var sysValues = ", so for "var sysValues = {...};" the
			// substring is exactly "{...}".
			var sysValues = JObject.Parse(html.Substring(sysValuesStart + 16, sysValuesEnd - sysValuesStart - 16));
			// A missing key here causes NullReferenceException and a malformed Id causes
			// FormatException; neither one triggers the endpoint switch.
			var valueCurrentContact = sysValues["CURRENT_USER_CONTACT"];
			var displayVal = valueCurrentContact["displayValue"];
			var val = valueCurrentContact["value"];
			var userSettings = new BpmUserSettings
			{
				CurrentContact = new BpmUserSettings.Contact(){
					Id = Guid.Parse(val.ToString()),
					Name = displayVal.ToString()
				}
			};

			var serviceUrlStart = html.IndexOf("BPMSoft.serviceUrl = ", StringComparison.Ordinal);
			var serviceUrlEnd = html.IndexOf(";", serviceUrlStart, StringComparison.Ordinal);
            // The marker is 21 characters, and +22 also skips the opening quote; the extra one
            // subtracted from the length drops the closing quote, so ' = "abc";' yields abc.
            var serviceUrl = html.Substring(serviceUrlStart + 22, serviceUrlEnd - serviceUrlStart - 23);
            userSettings.WebSocketServiceUrl = serviceUrl;

			return userSettings;
		}

		/// <summary>
		/// Both branches are plain GETs returning the body text, or null if the request threw.
		/// </summary>
		private async Task<string> GetInitPageAsync(bool isNetFramework)
		{
			if (isNetFramework)
			{
				var responseInitPage = await HttpClientServices.GetRequestAsync<string>("/0/Nui/ViewModule.aspx");
				return responseInitPage.Response;
			}
			else
			{
				var responseInitPage = await HttpClientServices.GetRequestAsync<string>("/ServiceModel/ClientScriptService.svc/GenerateViewModuleScripts");
				return responseInitPage.Response;
			}
		}

		public void ClearData()
		{
			BpmUrl = null;
			CsrfToken = null;
			// Reset to true so that the next session tries the .aspx page first again.
			IsFramework = true;
			HttpClientServices = null;
			Cookies = null;
			UserSettings = null;
			NotificationService = null;
			Settings = null;
			CountOfExpiredActivities = 0;
			CredentialsService = null;
			CurrentPage = null;
		}

		public class InformerSettingsDto
		{
			public InformerSettings GetSettingsByUserResult { get; set; }
		}

		/// <summary>
		/// TimerService reads TimerValueHour as hours, and InformerSettingsUtils tests Id against
		/// Guid.Empty.
		/// </summary>
		public class InformerSettings
		{
			public bool IsCanMoveWindow { get; set; }
			public bool IsCanLogOut { get; set; }
			public int TimerValueHour { get; set; }
			public int PostponeNotificationsMinutes { get; set; }
			public Guid Id { get; set; }
			public string LogPath { get; set; }
			public bool IsLogEnabled { get; set; } = false;
		}

		public class BpmUserSettings
		{
            public string WebSocketServiceUrl { get; set; }
            public Contact CurrentContact { get; set; }
			public class Contact
			{
				public Guid Id { get; set; }
				public string Name { get; set; }
			}
		}


	}
}
