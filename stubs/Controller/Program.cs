// Stand-in for the motion controller, a device that is not here. It answers what SolvoVio and
// Welsarel.Studio ask of it: the HTTP interface (/script/status, /files, upload/<type>.cgi), the
// runtime-variable service (/cpcads/rt and /vip/rt) and the interpreter socket, on this machine
// only. Settings: controller.json; runtime variables: symbols.txt.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "controller.json"))).RootElement;
string account = settings.GetProperty("Account").GetString();
string password = settings.GetProperty("Password").GetString();
string folder = Path.GetFullPath(settings.GetProperty("Folder").GetString(), AppContext.BaseDirectory);
Directory.CreateDirectory(Path.Combine(folder, "interpreter"));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, settings.GetProperty("HttpPort").GetInt32());
    string certificate = settings.GetProperty("CertificateFile").GetString();
    if (File.Exists(certificate))
    {
        var pem = X509Certificate2.CreateFromPemFile(certificate, settings.GetProperty("CertificateKeyFile").GetString());
        kestrel.ListenLocalhost(settings.GetProperty("HttpsPort").GetInt32(), listen => listen.UseHttps(pem));
    }
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// Basic authentication on everything but the runtime service's version 0 path, /cpcads.
string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password));
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/cpcads") && context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"controller\"";
        return;
    }
    await next();
});

app.MapGet("/script/status", () => Results.Json(new
{
    Version = "1.0.0",
    ErrorCode = "0",
    Message = "ready",
    Progress = "100",
    Systype = "stand-in",
    Project = "",
    Datetime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
    Log = Array.Empty<string>()
}, new JsonSerializerOptions()));

// The file system under /files, kept in the settings' folder.
string Local(string path) => Path.GetFullPath(Path.Combine(folder, path ?? ""));
app.MapGet("/files/{**path}", (string path) =>
{
    string local = Local(path);
    if (Directory.Exists(local))
        return Results.Json(new { files = Directory.EnumerateFileSystemEntries(local).Select(e => new { name = Path.GetFileName(e) }) });
    return File.Exists(local) ? Results.Bytes(File.ReadAllBytes(local), "application/octet-stream") : Results.NotFound();
});
app.MapPut("/files/{**path}", async (string path, HttpRequest request) =>
{
    byte[] data = await UploadedFile(request);
    if (data == null) return Results.BadRequest();
    Directory.CreateDirectory(Path.GetDirectoryName(Local(path)));
    await File.WriteAllBytesAsync(Local(path), data);
    return Results.Ok();
});
app.MapDelete("/files/{**path}", (string path) =>
{
    if (!File.Exists(Local(path))) return Results.NotFound();
    File.Delete(Local(path));
    return Results.Ok();
});
app.MapPost("/files", StoreUpload);
app.MapPost("/upload/{type}.cgi", StoreUpload);

async Task<IResult> StoreUpload(HttpRequest request)
{
    string name = null;
    byte[] data = await UploadedFile(request, n => name = n);
    if (data == null) return Results.BadRequest();
    await File.WriteAllBytesAsync(Local(Path.GetFileName(name)), data);
    return Results.Ok();
}

// The multipart part named "file", whatever its disposition type.
static async Task<byte[]> UploadedFile(HttpRequest request, Action<string> fileName = null)
{
    if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var type)) return null;
    var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).Value, request.Body);
    for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
    {
        if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)
            || HeaderUtilities.RemoveQuotes(disposition.Name).Value != "file") continue;
        fileName?.Invoke(HeaderUtilities.RemoveQuotes(disposition.FileName).Value);
        using var buffer = new MemoryStream();
        await section.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
    return null;
}

// Runtime variables: the symbol table, located variables, handles, and each variable's bytes.
string table = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "symbols.txt"));
var symbols = table.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
    .Select(l => l.Split(' ')).ToList();
var values = new ConcurrentDictionary<string, byte[]>(symbols.ToDictionary(s => s[4], s => new byte[int.Parse(s[3])]));
string[] Symbol(string key) => symbols.FirstOrDefault(s => key.StartsWith('*') ? s[0] == key.Substring(1) : s[4] == key);

foreach (string service in new[] { "/cpcads/rt", "/vip/rt" })
{
    app.MapGet(service + "/symbols", () => Results.Text(table));
    app.MapGet(service + "/atvars/{cat?}", (string cat) => Results.Text(string.Join("\n",
        symbols.Where(s => s[2].StartsWith('%') && (cat == null || s[2].Substring(1, 1) == cat)).Select(s => s[2] + " " + s[4]))));
    app.MapGet(service + "/handle/{symbol}", (string symbol) =>
        Symbol("*" + symbol) is string[] s ? Results.Bytes(BitConverter.GetBytes(int.Parse(s[4]))) : Results.NotFound());
    app.MapGet(service + "/{key}", (string key) =>
        Symbol(key) is string[] s ? Results.Bytes(values[s[4]]) : Results.NotFound());
    app.MapPut(service + "/{key}", async (string key, HttpRequest request) =>
    {
        if (Symbol(key) is not string[] s) return Results.NotFound();
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        values[s[4]] = buffer.ToArray();
        return Results.Ok();
    });
}

// The interpreter socket.
var listener = new TcpListener(IPAddress.Loopback, settings.GetProperty("SocketPort").GetInt32());
listener.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        TcpClient client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => new Interpreter(Path.Combine(folder, "interpreter")).Serve(client));
    }
});

app.Run();

/// <summary>
/// Steps through the lines of the uploaded programs, Main first, and answers the editor's
/// commands in lines: ok, ng, msg,&lt;program&gt;,&lt;line&gt; and error,&lt;program&gt;,&lt;line&gt;,&lt;text&gt;.
/// </summary>
class Interpreter
{
    private readonly string programs;
    private List<(string Program, int Line, string Text)> lines;
    private int position;

    public Interpreter(string programs)
    {
        this.programs = programs;
    }

    private void Load()
    {
        lines = Directory.GetFiles(programs, "*.talsalia")
            .OrderBy(f => Path.GetFileNameWithoutExtension(f) == "Main" ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal)
            .SelectMany(f => File.ReadAllLines(f).Select((text, i) => (Path.GetFileNameWithoutExtension(f), i + 1, text)))
            .ToList();
        position = 0;
    }

    private string Report() => $"msg,{lines[position].Program},{lines[position].Line}";

    /// <summary>Runs the line at the position: an error report, or null and the next position.</summary>
    private string Execute()
    {
        var (program, line, text) = lines[position];
        if (!Balanced(text)) return $"error,{program},{line},unbalanced brackets or quotes: {text.Trim()}";
        if (position < lines.Count - 1) position++;
        return null;
    }

    private static bool Balanced(string text)
    {
        var open = new Stack<char>();
        bool quoted = false;
        foreach (char c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (quoted) continue;
            else if ("([{".Contains(c)) open.Push(c);
            else if (")]}".Contains(c) && (open.Count == 0 || "([{"[")]}".IndexOf(c)] != open.Pop())) return false;
        }
        return !quoted && open.Count == 0;
    }

    public void Serve(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream()))
        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
        {
            Load();
            string command;
            while ((command = reader.ReadLine()) != null)
            {
                command = command.Trim();
                if (command == "cmd,int") Load();
                if (lines.Count == 0 || !new[] { "cmd,int", "cmd,run", "cmd,pause", "cmd,step" }.Contains(command))
                {
                    writer.WriteLine("ng");
                }
                else if (command == "cmd,step")
                {
                    writer.WriteLine(Execute() ?? Report());
                }
                else if (command == "cmd,run")
                {
                    writer.WriteLine("ok");
                    string error = null;
                    while (error == null && position < lines.Count - 1) error = Execute();
                    writer.WriteLine(error ?? Execute() ?? Report());
                }
                else
                {
                    writer.WriteLine(Report());
                }
            }
        }
    }
}
