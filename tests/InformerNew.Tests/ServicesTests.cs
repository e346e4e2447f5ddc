/*
 * Each test gets a new class instance and so its own Crm folder. The tests check LoggingService
 * directly, then go through a signed-in session's HTTP client for live messages and a file round
 * trip.
 */
using InformerNew.Services;

namespace InformerNew.Tests
{
	public class ServicesTests
	{
		readonly Crm _crm = new();

		[Fact]
		public void LoggingAppendsWhenEnabledAndReportsAMissingFolderInTheTempFolder()
		{
			// TMPDIR points into the test folder so the fallback log is written where the test can
			// read it, and it is cleared in finally.
			var temp = Directory.CreateDirectory(Path.Combine(_crm.Folder, "temp")).FullName;
			Environment.SetEnvironmentVariable("TMPDIR", temp);
			try
			{
				new LoggingService(_crm.Folder, true).Log("first");
				new LoggingService(_crm.Folder, false).Log("hidden");
				new LoggingService(_crm.Folder, true).Log("second");
				new LoggingService(Path.Combine(_crm.Folder, "missing"), true).Log("lost");
			}
			finally
			{
				Environment.SetEnvironmentVariable("TMPDIR", null);
			}
			// The disabled logger writes nothing, and the two enabled ones append, giving
			// "first\nsecond\n".
			Assert.Equal("first\nsecond\n", File.ReadAllText(Path.Combine(_crm.Folder, "informer.log")));
			// Logging into a folder that does not exist writes a note naming it to the temp
			// folder's log.
			Assert.Contains("missing", File.ReadAllText(Path.Combine(temp, "informer.log")));
		}

		[Fact]
		public void LiveConnectionStatusShowsInTheTrayAndItsMessagesAreLoggedAndShown()
		{
			_crm.Edit(data =>
			{
				// These settings on the first user turn logging on into the test folder.
				data["users"][0]["settings"]["LogPath"] = _crm.Folder;
				data["users"][0]["settings"]["IsLogEnabled"] = true;
			});
			using var informer = new Informer(_crm);
			informer.SignIn(_crm);
			informer.WaitFor("[screen] ActivitiesPage");
			Assert.Equal("[tray] Informer: Open", informer.WaitFor("[tray] Informer: Open"));
			informer.WaitFor("[alert] Активности");

			// The message sent over the connection comes back as an alert and is also appended to
			// the log.
			informer.Session().HttpClientServices.SendWebSocketMessage("Новое сообщение");
			Assert.Equal("[alert] Informer | Новое сообщение | Готово", informer.WaitFor("[alert]"));
			Assert.Equal("Новое сообщение\n", File.ReadAllText(Path.Combine(_crm.Folder, "informer.log")));
		}

		[Fact]
		public void SentFileDownloadsBackByteForByte()
		{
			using var informer = new Informer(_crm);
			informer.SignIn(_crm);
			informer.WaitFor("[screen] ActivitiesPage");
			// Values wrap modulo 256, so i = 40 gives 280, stored as 24.
			var content = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
			var http = informer.Session().HttpClientServices;
			using var stream = new MemoryStream(content);
			// The stream is left at its end, so the test also shows that SendFile uploads the
			// whole content, not just what remains after the position.
			stream.Position = stream.Length;

			http.SendFile("/0/files/photo.jpg", stream);
			http.DownloadFile(_crm.Url + "/0/files/photo.jpg", "copy.jpg", _crm.Folder);

			Assert.Equal(content, File.ReadAllBytes(Path.Combine(_crm.Folder, "copy.jpg")));
		}
	}
}
