/*
 * Stand-in for the remote photo service, which can't be had here: a small HTTP server on
 * 127.0.0.1 that answers the routes and JSON names that TelbeZo.Core's Api uses, from a folder on
 * disk. Each user's remote tree is the folder <data>/<username>; every folder in it is a remote
 * directory, every .jpg an item, and a .eps or .mov of the same base name beside it are that
 * item's other formats. Sessions live in memory only. External sign-in is a plain stand-in: its
 * link, when opened, signs in the user named for that provider on the command line.
 *
 * dotnet run --project stubs/TelbeZo.StubServer -- --port 5080 --data DIR
 *     --user EMAIL:PASSWORD:USERNAME ... [--external PROVIDER:USERNAME ...]
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TelbeZo.StubServer;

public static class StubServer
{
    private const int WrongLoginPassword = 1, SidExpired = 2, NotFound = 5;

    public static void Main(string[] args) => Start(args).WaitForShutdown();

    public static WebApplication Start(string[] args)
    {
        string Arg(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault() ?? throw new ArgumentException("missing " + name);
        IEnumerable<string[]> Args(string name) => args.Select((x, i) => (x, i)).Where(x => x.x == name && x.i + 1 < args.Length).Select(x => args[x.i + 1].Split(':'));

        var data = Path.GetFullPath(Arg("--data"));
        var users = Args("--user").ToDictionary(x => x[0], x => (Password: x[1], Username: x[2]));
        var external = Args("--external").ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, string>();
        var externalLogins = new ConcurrentDictionary<string, JsonObject?>();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:" + Arg("--port"));

        JsonObject Login(string username)
        {
            var sid = NewKey();
            sessions[sid] = username;
            return new JsonObject { ["username"] = username, ["userid"] = "u-" + username, ["sid"] = sid };
        }

        // Runs a route for the user of the request's session, or answers that the session expired.
        IResult WithUser(HttpRequest request, Func<Tree, IResult> route)
            => sessions.TryGetValue(request.Query["sid"].ToString(), out var username)
                ? route(new Tree(Path.Combine(data, username)))
                : Error(SidExpired, "Session expired");

        app.MapPost("/auth/login", (HttpRequest request) =>
        {
            var form = request.Form;
            return users.TryGetValue(form["login"].ToString(), out var user) && user.Password == form["password"]
                ? Results.Json(Login(user.Username))
                : Error(WrongLoginPassword, "Wrong email or password");
        });

        app.MapGet("/auth/external", (HttpRequest request, string type) =>
        {
            if (!external.ContainsKey(type)) return Error(NotFound, "Unknown provider " + type);

            var token = NewKey();
            externalLogins[token] = null;
            var link = $"{request.Scheme}://{request.Host}/auth/external/open?type={type}&token={token}";
            return Results.Json(new JsonObject { ["link"] = link, ["token"] = token });
        });

        app.MapGet("/auth/external/open", (string type, string token) =>
        {
            if (!externalLogins.ContainsKey(token) || !external.TryGetValue(type, out var username)) return Results.NotFound();

            externalLogins[token] = Login(username);
            return Results.Text("Signed in as " + username + ". You can close this page.");
        });

        app.MapGet("/auth/external/result", (string token) =>
            !externalLogins.TryGetValue(token, out var login) ? Error(NotFound, "Unknown token")
                : Results.Json(login ?? new JsonObject { ["pending"] = true }));

        app.MapGet("/dirs", (HttpRequest request) => WithUser(request, tree => Results.Json(new JsonArray(tree.Directories().Select(dir =>
        {
            var files = Directory.GetFiles(tree.Local(dir));
            return (JsonNode)new JsonObject
            {
                ["path"] = dir,
                ["filestotal"] = files.Length,
                ["sizetotal"] = files.Sum(x => new FileInfo(x).Length),
                ["modificationtimes"] = Times(files),
                ["createtime"] = new DirectoryInfo(tree.Local(dir)).CreationTimeUtc.Ticks / TimeSpan.TicksPerMillisecond,
                ["userid"] = "u-" + Path.GetFileName(tree.Root),
            };
        }).ToArray()))));

        app.MapGet("/dir", (HttpRequest request, string path) => WithUser(request, tree => !Directory.Exists(tree.Local(path))
            ? Error(NotFound, "No such folder " + path)
            : Results.Json(new JsonArray(tree.Items(path).Select(item => (JsonNode)new JsonObject
            {
                ["iid"] = item.Id,
                ["state"] = "Received",
                ["modificationtimes"] = Times(item.Files.Values),
            }).ToArray()))));

        app.MapPost("/files", async (HttpRequest request) =>
        {
            var iids = (await JsonNode.ParseAsync(request.Body))!.AsArray().Select(x => x!.GetValue<string>()).ToHashSet();
            return WithUser(request, tree => Results.Json(new JsonArray(tree.AllItems().Where(x => iids.Contains(x.Id)).Select(FileJson).ToArray())));
        });

        app.MapGet("/file", (HttpRequest request, string iid) => WithUser(request, tree =>
            tree.AllItems().FirstOrDefault(x => x.Id == iid) is { } item ? Results.Json(FileJson(item)) : Error(NotFound, "No such item " + iid)));

        app.MapGet("/download", (HttpRequest request, string id, long offset) => WithUser(request, tree =>
        {
            var (iid, format) = (id[..id.LastIndexOf('.')], id[(id.LastIndexOf('.') + 1)..]);
            var item = tree.AllItems().FirstOrDefault(x => x.Id == iid);
            if (item is null || !item.Files.TryGetValue(format, out var path)) return Error(NotFound, "No such file " + id);

            return new FileFromOffset(path, offset);
        }));

        app.MapGet("/uniquekey", (HttpRequest request) => WithUser(request, _ => Results.Json(new JsonObject { ["key"] = NewKey() })));

        // Not a route of the service: lets a try or a test make the server forget every session.
        app.MapPost("/stub/expire", () => { sessions.Clear(); return Results.Ok(); });

        app.Start();
        return app;
    }

    private static JsonNode FileJson(Item item)
    {
        var files = new JsonObject();
        foreach (var (format, path) in item.Files)
            files[format] = new JsonObject
            {
                ["filename"] = Path.GetFileName(path),
                ["size"] = new FileInfo(path).Length,
                ["location"] = new JsonObject { ["server"] = "stub", ["id"] = item.Id + "." + format },
            };

        return new JsonObject
        {
            ["iid"] = item.Id,
            ["state"] = "Received",
            ["files"] = files,
            ["registered"] = File.GetCreationTimeUtc(item.Files["jpeg"]).Ticks / TimeSpan.TicksPerMillisecond,
            ["modificationtimes"] = Times(item.Files.Values),
            ["directory"] = item.Directory,
            ["isarchived"] = false,
            ["mainfilepath"] = "",
        };
    }

    /// <summary>
    /// The newest write time of the files, in milliseconds, so that editing a file makes it newer.
    /// </summary>
    private static JsonNode Times(IEnumerable<string> files) => new JsonObject
    {
        ["files"] = files.Select(x => File.GetLastWriteTimeUtc(x).Ticks / TimeSpan.TicksPerMillisecond).DefaultIfEmpty(0).Max(),
        ["metadata"] = 0,
        ["presence"] = 0,
        ["status"] = 0,
    };

    private static IResult Error(int code, string message)
        => Results.Json(new JsonObject { ["errorcode"] = code, ["errormessage"] = message });

    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// One item: its id (derived from the JPEG's path), remote folder and files by format.
    /// </summary>
    private record Item(string Id, string Directory, Dictionary<string, string> Files);

    private record FileFromOffset(string Path, long Offset) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            await using var stream = File.OpenRead(Path);
            stream.Seek(Math.Min(Offset, stream.Length), SeekOrigin.Begin);
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = stream.Length - stream.Position;
            await stream.CopyToAsync(context.Response.Body);
        }
    }

    private record Tree(string Root)
    {
        public string Local(string remote) => Path.Combine(Root, remote.TrimStart('/'));

        public IEnumerable<string> Directories()
            => Directory.GetDirectories(Root, "*", SearchOption.AllDirectories).Select(x => "/" + Path.GetRelativePath(Root, x).Replace('\\', '/')).Prepend("/");

        public IEnumerable<Item> AllItems() => Directories().SelectMany(Items);

        public IEnumerable<Item> Items(string remote)
            => Directory.GetFiles(Local(remote), "*.jpg").Order().Select(jpeg =>
            {
                var files = new Dictionary<string, string> { ["jpeg"] = jpeg };
                foreach (var format in new[] { "eps", "mov" })
                    if (File.Exists(Path.ChangeExtension(jpeg, format))) files[format] = Path.ChangeExtension(jpeg, format);

                var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(Root, jpeg)))).ToLowerInvariant()[..16];
                return new Item(id, remote, files);
            });
    }
}
