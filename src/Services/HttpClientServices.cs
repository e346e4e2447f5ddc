/*
 * Wraps calls to the server at _bpmUrl, each sending the login session cookies and, except for
 * downloads, the CSRF token. The synchronous methods use HttpWebRequest for settings, downloads,
 * socket messages and uploads, and they let network errors escape. The async generic methods use
 * HttpClient instead and report failures through a Result<T> code rather than throwing.
 * UserDataService creates one instance after login and shares it.
 */
using InformerNew.Services.Credentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace InformerNew.Services
{
	public class HttpClientServices
	{
		/// <summary>
		/// Every request uses this container, so cookies set at login travel with each call, and
		/// cookies set by responses are added back into it.
		/// </summary>
		private CookieContainer _cookieContainer { get; set; }
		/// <summary>
		/// Sent as the BPMCSRF header on every request except DownloadFile.
		/// </summary>
		private string _csrfToken { get; set; }
		/// <summary>
		/// Relative paths beginning with '/' are appended directly to this value, so a trailing
		/// slash here would produce '//'.
		/// </summary>
		private string _bpmUrl { get; set; }

        public HttpClientServices(CookieContainer cookieContainer, string token, string bpmUrl)
		{
			_cookieContainer = cookieContainer;
			_csrfToken = token;
            _bpmUrl = bpmUrl;
		}

		/// <summary>
		/// Returns the server's Success flag; an unreachable server or an HTTP error status returns
		/// false as well.
		/// </summary>
		public bool SaveLogSettings(bool isLogEnabled, string path)
		{
			var dto = new UserSettingsRequestDto()
			{
				LogPath = path,
				IsLogEnabled = isLogEnabled
			};
			// Default Newtonsoft settings keep PascalCase names, producing JSON such as
			// {"LogPath":"/tmp","IsLogEnabled":true}.
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(dto);
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_bpmUrl + "/0/rest/ValmevioInformerSettingsService/ChangeSettings");
			webRequest.Method = "POST";
			webRequest.CookieContainer = _cookieContainer;
			webRequest.Accept = "application/json";
			webRequest.ContentType = "application/json";
			webRequest.Headers.Add("BPMCSRF", _csrfToken);
			try
			{
				using (Stream requestStream = webRequest.GetRequestStream())
				using (StreamWriter streamWriter = new StreamWriter(requestStream))
				{
					// WriteLine adds a newline after the JSON, and disposing the writer flushes
					// and closes the request stream before GetResponse runs.
					streamWriter.WriteLine(json);
				}
				using (WebResponse response = webRequest.GetResponse())
				using (Stream responseStream = response.GetResponseStream())
				using (StreamReader reader = new StreamReader(responseStream))
				{
					// An empty body deserializes to null, and a body without ChangeSettingsResult
					// leaves that property null; either case throws NullReferenceException, which
					// the WebException handler does not catch.
					return JsonConvert.DeserializeObject<UserSettingsResponseDto>(reader.ReadToEnd()).ChangeSettingsResult.Success;
				}
			}
			catch (WebException)
			{
				return false;
			}
		}
		/// <summary>
		/// Sends a GET with cookies only and streams the body to destinationPath/filename, and
		/// File.Create overwrites any existing file. It returns an empty string, while WebException
		/// propagates to the caller.
		/// </summary>
		public string DownloadFile(string url, string filename, string destinationPath)
		{
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
			webRequest.CookieContainer = _cookieContainer;
			using (var response = (HttpWebResponse)webRequest.GetResponse())
			using (Stream responseStream = response.GetResponseStream())
			{
				if (responseStream != null)
				{
					using (var fileStream = File.Create(Path.Combine(destinationPath,filename)))
					{
						responseStream.CopyTo(fileStream);
					}
				}
			}
			return "";
		}

		public string SendWebSocketMessage(string message)
		{
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_bpmUrl + "/0/rest/ValmevioInformerSettingsService/CreateWebSocketMessage");
			webRequest.Method = "POST";
			webRequest.CookieContainer = _cookieContainer;
			webRequest.Accept = "application/json";
			webRequest.ContentType = "application/json";
			webRequest.Headers.Add("BPMCSRF", _csrfToken);
			using (Stream requestStream = webRequest.GetRequestStream())
			using (StreamWriter streamWriter = new StreamWriter(requestStream))
			{
				// The message is sent exactly as given, so the caller supplies the complete JSON
				// body.
				streamWriter.WriteLine(message);
			}
			// The response is opened only so that the request completes and an error status throws
			// WebException; its body is ignored.
			using (WebResponse response = webRequest.GetResponse())
			using (Stream responseStream = response.GetResponseStream())
			{
				return "";
			}
		}
		/// <summary>
		/// Uploads the whole stream in a single POST to _bpmUrl + url, labelled image/jpeg. The
		/// stream must be seekable, because Length and Position are used.
		/// </summary>
		public string SendFile(string url, Stream fileStream)
		{
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_bpmUrl + url);
			webRequest.Method = "POST";
			webRequest.CookieContainer = _cookieContainer;
			webRequest.ContentType = "image/jpeg";
			webRequest.Headers.Add("BPMCSRF", _csrfToken);
			webRequest.Headers.Add("Content-Disposition", "attachment");
			webRequest.ContentLength = fileStream.Length;
			// For a 1000-byte stream this header reads "bytes 0-999/1000".
			webRequest.Headers.Add("Content-Range", $"bytes 0-{fileStream.Length - 1}/{fileStream.Length}");

			// Записываем данные файла в поток запроса
			using (Stream requestStream = webRequest.GetRequestStream())
			{
				// Rewinding first means bytes the caller already read are still sent, which keeps
				// the body in line with the ContentLength taken from the full Length.
				fileStream.Position = 0;
				fileStream.CopyTo(requestStream);
			}

			// Получаем ответ от сервера
			using (WebResponse response = webRequest.GetResponse())
			using (Stream responseStream = response.GetResponseStream())
			{
				return "";
			}
		}


		/// <summary>
		/// On success, Code is Success and Response holds the parsed body. On any exception,
		/// Response stays default(T) and Code gives the category.
		/// </summary>
		public async Task<Result<T>> PostRequestAsync<T>(string url, string json)
		{
			ResponseResultCode errorCode = ResponseResultCode.Error;
			try
			{
				var handler = new HttpClientHandler();
				handler.CookieContainer = _cookieContainer;
				// A new handler and client are created for each call, and the shared cookie
				// container carries the session across them.
				HttpClient client = new HttpClient(handler);
					
				StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
				client.DefaultRequestHeaders.Add("BPMCSRF", _csrfToken);

				HttpResponseMessage response = await client.PostAsync(_bpmUrl + url, content);
				// A non-success status throws HttpRequestException, whose status code picks
				// Unauthorized, GatewayTimeout or Error below.
				response.EnsureSuccessStatusCode();
				string responseBody = await response.Content.ReadAsStringAsync();

				// When T is string the raw body is returned unchanged; any other T is deserialized
				// from JSON, for example GetActivities for the activities call.
				return new Result<T>()
				{
					Code = ResponseResultCode.Success,
					Response = typeof(T) == typeof(string) ? (T)Convert.ChangeType(responseBody, typeof(T)) : JsonConvert.DeserializeObject<T>(responseBody)
				};
			}
			catch (HttpRequestException http)
			{
				// A network failure that produced no response leaves StatusCode null, which falls
				// through to default.
				switch (http.StatusCode)
				{
					case HttpStatusCode.Unauthorized:
						{
							errorCode = ResponseResultCode.Unauthorized;
							break;
						}
					case HttpStatusCode.GatewayTimeout:
						{
							errorCode = ResponseResultCode.GatewayTimeout;
							break;
						}
					default:
						{
							errorCode = ResponseResultCode.Error;
							break;
						}
				}
			}
			catch (Exception)
			{
				// Deserialization errors end up here, and so do cancellations such as the
				// HttpClient default timeout.
				errorCode = ResponseResultCode.Error;
			}
			return new Result<T>()
			{
				Code = errorCode
			};
		}

		/// <summary>
		/// Unlike PostRequestAsync there is no status check, so any response that is received,
		/// including an error status, yields Code Success with that body as Response.
		/// </summary>
		public async Task<Result<T>> GetRequestAsync<T>(string url)
		{
			var errorCode = ResponseResultCode.Error;
			try
			{
				var handler = new HttpClientHandler();
				handler.CookieContainer = _cookieContainer;

				HttpClient client = new HttpClient(handler);
				client.DefaultRequestHeaders.Add("BPMCSRF", _csrfToken);
				HttpResponseMessage response = await client.GetAsync(_bpmUrl + url);
				string responseBody = await response.Content.ReadAsStringAsync();
				return new Result<T>()
				{
					Code = ResponseResultCode.Success,
					Response = typeof(T) == typeof(string)? (T)Convert.ChangeType(responseBody, typeof(T)) : JsonConvert.DeserializeObject<T>(responseBody)
				};
			}
			catch (HttpRequestException http)
			{
				switch (http.StatusCode)
				{
					case HttpStatusCode.Unauthorized:
						{
							errorCode = ResponseResultCode.Unauthorized;
							break;
						}
					case HttpStatusCode.GatewayTimeout:
						{
							errorCode = ResponseResultCode.GatewayTimeout;
							break;
						}
					default:
						{
							errorCode = ResponseResultCode.Error;
							break;
						}
				}
			}
			catch (Exception)
			{
				errorCode = ResponseResultCode.Error;
			}
			return new Result<T>()
			{
				Code = errorCode
			};
		}
		/// <summary>
		/// Response is meaningful only when Code is Success; otherwise it holds default(T).
		/// </summary>
		public class Result<T>
		{
			public T Response{ get; set; }
            public ResponseResultCode Code { get; set; }
        }

        public class UserSettingsRequestDto
        {
			public string LogPath { get; set; }
            public bool IsLogEnabled { get; set; }
        }

        /// <summary>
        /// Matches a reply such as
        /// {"ChangeSettingsResult":{"Success":true,"ErrorCode":0,"ErrorMessage":null}}.
        /// </summary>
        public class UserSettingsResponseDto
        {
            public UserSettingsResponse ChangeSettingsResult { get; set; }
        }

        public class UserSettingsResponse
        {
            public bool Success { get; set; }
            public int ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Only the async request methods set these codes, and Error covers every failure not
        /// mapped to the other two.
        /// </summary>
        public enum ResponseResultCode
        {
            Success = 0,
            Unauthorized = 1,
            GatewayTimeout = 2,
            Error = 3
        }
    }
}
