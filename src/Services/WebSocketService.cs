using System.Net.WebSockets;
using System.Text;

namespace InformerNew.Services
{
	/// <summary>
	/// The live connection to the CRM server, opened with the session cookies and the BPMCSRF token.
	/// Its status goes to the tray; each text message is logged and shown as a notification.
	/// </summary>
	public class WebSocketService
	{
		/// <summary>
		/// Connects in the background, so sign-in never waits for the connection or fails by it.
		/// </summary>
		public void CreateWebSocket(UserDataService userDataService)
		{
			_ = Task.Run(() => ListenAsync(userDataService));
		}

		private static async Task ListenAsync(UserDataService userDataService)
		{
			var trayService = ServiceProvider.GetService<ITrayService>();
			using var socket = new ClientWebSocket();
			socket.Options.Cookies = userDataService.Cookies;
			socket.Options.SetRequestHeader("BPMCSRF", userDataService.CsrfToken);
			try
			{
				trayService?.SetWebSocketStatus(WebSocketState.Connecting.ToString());
				await socket.ConnectAsync(new Uri(userDataService.UserSettings.WebSocketServiceUrl), CancellationToken.None);
				trayService?.SetWebSocketStatus(socket.State.ToString());
				var buffer = new byte[4096];
				var message = new MemoryStream();
				while (true)
				{
					var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						break;
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage && result.MessageType == WebSocketMessageType.Text)
					{
						var text = Encoding.UTF8.GetString(message.ToArray());
						userDataService.LoggingService.Log(text);
						userDataService.NotificationService.ShowNotificationAsync("Informer", text, "Готово");
					}
					if (result.EndOfMessage)
					{
						message.SetLength(0);
					}
				}
				trayService?.SetWebSocketStatus(WebSocketState.Closed.ToString());
			}
			catch (Exception ex)
			{
				trayService?.SetWebSocketStatus(WebSocketState.Aborted + ": " + ex.Message);
			}
		}
	}
}
