// Stand-in for the CRM server that the informer signs in to: its sign-in service with session and BPMCSRF
// cookies, the page and script that carry the user's settings, the informer settings service, the live
// connection and a file path. Users, settings and activities come from data.json (or --data <file>), read
// on each request, so edits to it show at once; ChangeSettings writes to it.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var dataFile = app.Configuration["data"] ?? Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataFile").Value;
var sessions = new ConcurrentDictionary<string, string>();
var sockets = new ConcurrentDictionary<WebSocket, string>();
var files = new ConcurrentDictionary<string, byte[]>();
const string WebSocketPath = "/0/informer/live";

JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile));
string Login(HttpContext context) => sessions[context.Request.Cookies["BPMSESSIONID"]];
JsonNode User(JsonNode data, HttpContext context) => data["users"].AsArray().First(u => (string)u["login"] == Login(context));
async Task<JsonNode> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());

app.UseWebSockets();
app.Use(async (context, next) =>
{
	var request = context.Request;
	var signedIn = request.Cookies["BPMSESSIONID"] is string session && sessions.ContainsKey(session);
	var tokenOk = request.Method != "POST" || (request.Cookies["BPMCSRF"] is string token && request.Headers["BPMCSRF"] == token);
	if (request.Path == "/ServiceModel/AuthService.svc/Login" || (signedIn && tokenOk))
		await next();
	else
		context.Response.StatusCode = 401;
});

app.MapPost("/ServiceModel/AuthService.svc/Login", async (HttpContext context) =>
{
	var body = await Body(context.Request);
	var user = Data()["users"].AsArray().FirstOrDefault(u => (string)u["login"] == (string)body["UserName"] && (string)u["password"] == (string)body["UserPassword"]);
	if (user == null)
		return Results.Json(new { Code = 1, Message = "Invalid login or password" });
	var session = Guid.NewGuid().ToString();
	sessions[session] = (string)user["login"];
	context.Response.Cookies.Append("BPMSESSIONID", session, new CookieOptions { Path = "/", HttpOnly = true });
	context.Response.Cookies.Append("BPMCSRF", Guid.NewGuid().ToString("N"), new CookieOptions { Path = "/" });
	return Results.Json(new { Code = 0, Message = "" });
});

string Scripts(HttpContext context, JsonNode user)
{
	var contact = new JsonObject { ["value"] = (string)user["contactId"], ["displayValue"] = (string)user["contactName"] };
	var sysValues = new JsonObject { ["CURRENT_USER_CONTACT"] = contact };
	return $"var sysValues = {sysValues.ToJsonString()};\nBPMSoft.serviceUrl = \"ws://{context.Request.Host}{WebSocketPath}\";\n";
}

app.MapGet("/0/Nui/ViewModule.aspx", (HttpContext context) =>
{
	var user = User(Data(), context);
	var scripts = (bool)user["inlineScripts"] ? Scripts(context, user) : "";
	return Results.Content($"<html><head><script>{scripts}</script></head><body></body></html>", "text/html");
});

app.MapGet("/ServiceModel/ClientScriptService.svc/GenerateViewModuleScripts", (HttpContext context) =>
	Results.Content(Scripts(context, User(Data(), context)), "text/javascript"));

app.MapGet("/0/rest/ValmevioInformerSettingsService/GetSettingsByUser", (HttpContext context) =>
	Results.Text(new JsonObject { ["GetSettingsByUserResult"] = User(Data(), context)["settings"].DeepClone() }.ToJsonString(), "application/json"));

app.MapPost("/0/rest/ValmevioInformerSettingsService/GetActivities", async (HttpContext context) =>
{
	var userId = (string)(await Body(context.Request))["userId"];
	var activities = Data()["activities"].AsArray().Where(a => string.Equals((string)a["Owner"], userId, StringComparison.OrdinalIgnoreCase));
	return Results.Text(new JsonObject { ["GetActivitiesResult"] = new JsonArray(activities.Select(a => a.DeepClone()).ToArray()) }.ToJsonString(), "application/json");
});

app.MapPost("/0/rest/ValmevioInformerSettingsService/ChangeSettings", async (HttpContext context) =>
{
	var body = await Body(context.Request);
	if (string.IsNullOrEmpty((string)body["LogPath"]))
		return Results.Json(new { ChangeSettingsResult = new { Success = false, ErrorCode = 1, ErrorMessage = "LogPath is empty" } });
	var data = Data();
	var settings = User(data, context)["settings"];
	settings["LogPath"] = (string)body["LogPath"];
	settings["IsLogEnabled"] = (bool)body["IsLogEnabled"];
	File.WriteAllText(dataFile, data.ToJsonString(new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
	return Results.Json(new { ChangeSettingsResult = new { Success = true, ErrorCode = 0, ErrorMessage = "" } });
});

app.MapPost("/0/rest/ValmevioInformerSettingsService/CreateWebSocketMessage", async (HttpContext context) =>
{
	var message = Encoding.UTF8.GetBytes((await new StreamReader(context.Request.Body).ReadToEndAsync()).TrimEnd());
	var login = Login(context);
	var sent = 0;
	foreach (var socket in sockets.Where(s => s.Value == login && s.Key.State == WebSocketState.Open).Select(s => s.Key))
	{
		await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
		sent++;
	}
	return Results.Json(new { CreateWebSocketMessageResult = sent });
});

app.Map(WebSocketPath, async (HttpContext context) =>
{
	if (!context.WebSockets.IsWebSocketRequest)
		return Results.BadRequest();
	using var socket = await context.WebSockets.AcceptWebSocketAsync();
	sockets[socket] = Login(context);
	var buffer = new byte[1024];
	try
	{
		while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
		{
		}
		await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
	}
	catch (WebSocketException)
	{
	}
	sockets.TryRemove(socket, out _);
	return Results.Empty;
});

app.MapPost("/0/files/{name}", async (HttpContext context, string name) =>
{
	var body = new MemoryStream();
	await context.Request.Body.CopyToAsync(body);
	if (!ContentRangeHeaderValue.TryParse(context.Request.Headers.ContentRange, out var range) || range.To - range.From + 1 != body.Length)
		return Results.BadRequest();
	var content = files.GetOrAdd(name, _ => new byte[range.Length ?? 0]);
	body.ToArray().CopyTo(content, range.From ?? 0);
	return Results.Json(new { Success = true });
});

app.MapGet("/0/files/{name}", (string name) => files.TryGetValue(name, out var content) ? Results.Bytes(content) : Results.NotFound());

app.Run();
