/*
 * Logs in by posting the user name and password as JSON to the server's login endpoint, sending
 * the process's default credentials to both server and proxy. When the response sets a CSRF
 * cookie, it builds the UserDataService session from that token, the cookie container and the
 * credentials. Returns null when no such cookie exists, while WebException from GetResponse
 * propagates. isNtlm does not change the request; it is only stored in the credentials.
 */
using InformerNew.Services;
using InformerNew.Services.Credentials;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace InformerNew.Utils
{
	public class AuthUtils
	{
		public UserDataService Auth(string login, string password, string url, bool isNtlm)
		{
			return GetBPMCsrfToken(login, password, url, isNtlm);
		}

		private static UserDataService GetBPMCsrfToken(string username, string password, string url, bool isNtlm)
		{
			HttpWebRequest request;
			CookieContainer cookies;
			string requestUrl;
			if (isNtlm)
			{
				requestUrl = url + "/ServiceModel/AuthService.svc/Login";
				request = (HttpWebRequest)WebRequest.Create(requestUrl);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Accept = "application/json";
				cookies = new CookieContainer();
				request.CookieContainer = cookies;

				request.Credentials = CredentialCache.DefaultCredentials;
				request.Proxy.Credentials = CredentialCache.DefaultCredentials;
	
				using (var streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					string json = JsonConvert.SerializeObject(new { UserName = username, UserPassword = password });
					streamWriter.Write(json);
					streamWriter.Flush();
				}
			}
			else
			{
				requestUrl = url + "/ServiceModel/AuthService.svc/Login";
				request = (HttpWebRequest)WebRequest.Create(requestUrl);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Accept = "application/json";
				cookies = new CookieContainer();
				request.CookieContainer = cookies;

				request.Credentials = CredentialCache.DefaultCredentials;
				request.Proxy.Credentials = CredentialCache.DefaultCredentials;

				using (var streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					string json = JsonConvert.SerializeObject(new { UserName = username, UserPassword = password });
					streamWriter.Write(json);
					streamWriter.Flush();
				}
			}
			
			using (WebResponse response = request.GetResponse())
			using (Stream responseStream = response.GetResponseStream())
			{
				if (responseStream != null)
				{
					using (StreamReader reader = new StreamReader(responseStream))
					{
						// The token is read from the cookies the response set for the login URL,
						// not from the response body.
						var responseCookies = cookies.GetCookies(new Uri(requestUrl));
						if (responseCookies["BPMCSRF"] != null)
						{
							var credentials = new Credentials(){
								Login = username,
								Password = password,
								Uri = url,
								IsNtlm=isNtlm
							};
							// The cookie's value becomes the header token for later requests,
							// while the same container carries the session cookies.
							return new UserDataService(responseCookies["BPMCSRF"].Value, cookies, credentials);
						}

						return null;
					}
				}
			}

			return null;
		}
	}
}
