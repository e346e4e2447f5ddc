/*
 * Runs a CRM server from the CrmServer assembly on a free loopback port over a private copy of
 * sample data. It also runs the program's own entry point, so tests drive it with typed lines and
 * read what it writes line by line. Crm owns a temp folder, and Informer points XDG_DATA_HOME at
 * it, so saved credentials land inside that folder too. Output lines go into a list that is
 * guarded by its own monitor: Add pulses it and Find waits on it. Build the Crm before the
 * Informer; parallel tests are off because both classes change process-wide console and
 * environment state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using InformerNew.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InformerNew.Tests
{
	/// <summary>
	/// The CRM stand-in on a free loopback port, with its own copy of the sample data in a folder of the test's own.
	/// </summary>
	public sealed class Crm
	{
		/// <summary>
		/// Each instance gets a new temp directory, so data edits never carry over to another
		/// instance.
		/// </summary>
		public string Folder { get; } = Directory.CreateTempSubdirectory("informer-test").FullName;
		public string DataFile => Path.Combine(Folder, "data.json");
		public string Url { get; }

		public Crm()
		{
			// The path climbs five levels from the test output directory to the repository's stubs
			// folder.
			File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/CrmServer/data.json"), DataFile);
			// Binding port 0 lets the OS pick a free port; the listener is stopped so the server
			// can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = "http://127.0.0.1:" + port;
			string[] args = ["--urls", Url, "--data", DataFile, "--Logging:LogLevel:Default=None"];
			// A background thread keeps the server from holding the test process open at exit.
			new Thread(() => Assembly.Load("CrmServer").EntryPoint.Invoke(null, [args])) { IsBackground = true }.Start();
			// Polls by connecting until the server accepts. After 100 failures, about 10 seconds,
			// the filter stops catching and the SocketException fails the constructor.
			for (var tries = 0; ; tries++)
			{
				try
				{
					using var client = new TcpClient("127.0.0.1", port);
					return;
				}
				catch (SocketException) when (tries < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Parses the whole file, lets the callback change the tree in place, and rewrites the
		/// file.
		/// </summary>
		public void Edit(Action<JsonNode> change)
		{
			var data = JsonNode.Parse(File.ReadAllText(DataFile));
			change(data);
			File.WriteAllText(DataFile, data.ToJsonString());
		}

		public JsonNode Read() => JsonNode.Parse(File.ReadAllText(DataFile));

		/// <summary>
		/// StartDate is one hour before DueDate, so a 10:00 due time gives 09:00; "s" writes a
		/// sortable time without an offset.
		/// </summary>
		public void AddActivity(string title, DateTime dueDate, string owner = "5a1e0c2e-6b3f-4c1d-9f7a-1b2c3d4e5f60") =>
			Edit(data => data["activities"].AsArray().Add(new JsonObject
			{
				["Id"] = Guid.NewGuid().ToString(),
				["Title"] = title,
				["StartDate"] = dueDate.AddHours(-1).ToString("s"),
				["DueDate"] = dueDate.ToString("s"),
				["Owner"] = owner,
			}));
	}

	/// <summary>
	/// The program started as users start it, under the host stand-in: typed commands go in, output lines come out.
	/// Saved credentials live in the CRM's test folder.
	/// </summary>
	public sealed class Informer : IDisposable
	{
		/// <summary>
		/// Type fills this queue, and the program's Console.ReadLine drains it through InputReader.
		/// </summary>
		readonly BlockingCollection<string> _input = new();
		/// <summary>
		/// Holds every completed output line and is also the monitor that Find and Add use.
		/// </summary>
		readonly List<string> _output = new();
		readonly Thread _thread;
		/// <summary>
		/// Points just past the line WaitFor last returned, so successive waits match successive
		/// lines.
		/// </summary>
		int _read;

		public Informer(Crm crm)
		{
			// This must be set before the program starts so its data folder resolves to the path
			// CredentialsFile builds.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", crm.Folder);
			Console.SetIn(new InputReader(_input));
			Console.SetOut(new OutputWriter(this));
			_thread = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, [Array.Empty<string>()])) { IsBackground = true };
			_thread.Start();
		}

		public static string CredentialsFile(Crm crm) => Path.Combine(crm.Folder, "Informer", "credentials.json");

		public void Type(params string[] lines)
		{
			foreach (var line in lines)
				_input.Add(line);
		}

		public void SignIn(Crm crm, string login = "anna", string password = "anna-pass", string button = "Войти") =>
			Type("type Имя пользователя=" + login, "type Пароль=" + password, "type Адрес сайта=" + crm.Url, "click " + button);

		/// <summary>Waits for the next output line that starts with the text, and returns it.</summary>
		public string WaitFor(string start)
		{
			// The search starts at _read, so earlier lines are never matched again.
			var found = Find(start, _read);
			_read = found + 1;
			lock (_output)
				return _output[found];
		}

		/// <summary>The top page's controls, as the host's show command prints them.</summary>
		public List<string> Show()
		{
			// The count is taken before typing so only lines from this show are considered.
			int from;
			lock (_output)
				from = _output.Count;
			// "help" follows so that its "commands:" line marks where show's output ends. Lines
			// starting with '[' are events such as [screen] that interleave and are dropped.
			Type("show", "help");
			var end = Find("commands:", from);
			lock (_output)
				return _output.Skip(from).Take(end - from).Where(line => !line.StartsWith('[')).ToList();
		}

		int Find(string start, int from)
		{
			lock (_output)
			{
				// Monitor.Wait releases the lock so Add can append, then wakes on a pulse or after
				// 100 ms. After 30 seconds the assertion fails and prints all the output.
				var until = DateTime.Now.AddSeconds(30);
				while (true)
				{
					for (var i = from; i < _output.Count; i++)
						if (_output[i].StartsWith(start))
							return i;
					Assert.True(DateTime.Now < until, $"no line \"{start}\" in:\n{string.Join("\n", _output)}");
					Monitor.Wait(_output, 100);
				}
			}
		}

		/// <summary>The signed-in session that MainPage keeps.</summary>
		public UserDataService Session() =>
			(UserDataService)typeof(MainPage).GetField("_userDataService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Application.Current.Windows[0].Page);

		/// <summary>Quits and asserts that the program ended cleanly.</summary>
		public void Dispose()
		{
			// CompleteAdding makes any further ReadLine return null instead of blocking, so the
			// program sees end of input.
			Type("quit");
			_input.CompleteAdding();
			Assert.True(_thread.Join(TimeSpan.FromSeconds(30)), "the program did not end");
		}

		void Add(string line)
		{
			lock (_output)
			{
				_output.Add(line);
				Monitor.PulseAll(_output);
			}
		}

		class InputReader(BlockingCollection<string> input) : TextReader
		{
			/// <summary>
			/// Blocks until a line arrives. Once adding is complete and the queue is empty, TryTake
			/// returns false and null signals end of input.
			/// </summary>
			public override string ReadLine() => input.TryTake(out var line, Timeout.Infinite) ? line : null;
		}

		class OutputWriter(Informer informer) : TextWriter
		{
			readonly StringBuilder _line = new();

			public override Encoding Encoding => Encoding.UTF8;

			/// <summary>
			/// Only this overload is overridden, so the base TextWriter routes string writes
			/// through it. '\r' is dropped so "\r\n" ends a line like "\n", and a final line
			/// without a newline is never added.
			/// </summary>
			public override void Write(char value)
			{
				if (value == '\n')
				{
					informer.Add(_line.ToString());
					_line.Clear();
				}
				else if (value != '\r')
					_line.Append(value);
			}
		}
	}
}
