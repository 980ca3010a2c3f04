/*
 * The HTTP client of the remote photo service, on Settings.ApiUrl. The server answers a failure
 * with HTTP 200 and {"errorcode": n, "errormessage": "…"}, which becomes an HttpOperationError
 * with status OK; another status becomes an HttpOperationError with that status, and no
 * connection a NetworkConnectionOperationError. The session-expired code raises OnLoginError.
 * The routes and JSON names below are the ones the stand-in server in stubs/ serves.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelbeZo.Core;

public class Api
{
    /// <summary>
    /// One HttpClient serves every Api instance and every call. It has no base address: GetUrl
    /// builds each full URL from the current ApiUrl, so a changed setting takes effect on the next
    /// request.
    /// </summary>
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Request raises this before it returns the SidExpired error. The empty delegate lets it be
    /// raised when nothing has subscribed.
    /// </summary>
    public event Action OnLoginError = delegate { };

    #region Requests

    /// <summary>
    /// The four fields go as a form body. A successful answer is read by ParseLogin into the
    /// username, the user id and the session id.
    /// </summary>
    public Task<OperationResult<LoginResult>> AuthenticateAsync(string login, string password, CancellationToken token, string client, string device)
        => Request(HttpMethod.Post, "auth/login", [], new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["login"] = login,
            ["password"] = password,
            ["client"] = client,
            ["device"] = device,
        }), ParseLogin, token);

    /// <summary>
    /// The link to open, and a source that completes when the sign-in at that link has finished.
    /// </summary>
    public async Task<OperationResult<(string, TaskCompletionSource<OperationResult<LoginResult>>)>> GetExternalAuthLink(LoginType type, CancellationToken token)
    {
        // The first answer carries the link for the user and a separate key used only for polling
        // the sign-in result.
        var link = await Request(HttpMethod.Get, "auth/external", [("type", type.ToString())], null, x => (Link: x.Value<string>("link")!, Key: x.Value<string>("token")!), token).ConfigureAwait(false);
        // If the link request failed, its error is returned and no polling starts.
        if (!link) return link.Error;

        var source = new TaskCompletionSource<OperationResult<LoginResult>>();
        // Polling runs in the background, so the caller gets the link at once and awaits
        // source.Task for the outcome.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // An answer with pending true becomes null and keeps the loop going; any other
                // answer is parsed as a finished login.
                var result = await Request(HttpMethod.Get, "auth/external/result", [("token", link.Result.Key)], null, x => x.Value<bool>("pending") ? (LoginResult?)null : ParseLogin(x), token).ConfigureAwait(false);
                if (!result || result.Result is not null)
                {
                    // A failed poll completes the source with its error; a finished poll completes
                    // it with the login result.
                    source.SetResult(result ? result.Result!.Value : result.Error);
                    return;
                }
                // One poll per second while the token is not cancelled.
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
            // Reached when the loop check sees the token cancelled between polls.
            source.SetCanceled(token);
        }, token);

        return (link.Result.Link, source);
    }

    /// <summary>
    /// bool.ToString gives "True" or "False", so the value is lowered to "true" or "false".
    /// </summary>
    public Task<OperationResult<MDirectory[]>> GetDirectories(string sid, string userid, CancellationToken token, bool archive = false)
        => Request(HttpMethod.Get, "dirs", [("sid", sid), ("uid", userid), ("archive", archive.ToString().ToLowerInvariant())], null, x => x.Select(ParseDirectory).ToArray(), token);

    /// <summary>
    /// Each entry gives only the item id, its state and its modification times; GetFiles fetches
    /// the full records.
    /// </summary>
    public Task<OperationResult<MFileBase[]>> GetDirectoryContent(string sid, string path, CancellationToken token)
        => Request(HttpMethod.Get, "dir", [("sid", sid), ("path", path)], null, x => x.Select(i => new MFileBase(i.Value<string>("iid")!, ParseState(i), ParseTimes(i))).ToArray(), token);

    /// <summary>
    /// The ids go as a JSON array in the body, while the session id stays in the query.
    /// </summary>
    public Task<OperationResult<MFile[]>> GetFiles(string sid, IReadOnlyList<string> iids, CancellationToken token)
        => Request(HttpMethod.Post, "files", [("sid", sid)], new StringContent(JsonConvert.SerializeObject(iids)), x => x.Select(ParseFile).ToArray(), token);

    public Task<OperationResult<MFile>> GetFile(string sid, string iid, CancellationToken token)
        => Request(HttpMethod.Get, "file", [("sid", sid), ("iid", iid)], null, ParseFile, token);

    public Task<OperationResult<string>> GenerateUniqueKey(string sid, CancellationToken token)
        => Request(HttpMethod.Get, "uniquekey", [("sid", sid)], null, x => x.Value<string>("key")!, token);

    /// <summary>
    /// The stream of one format of a file from an offset, and its length; null when the format
    /// has no storage location. An error that the server sends in the body is left in the stream,
    /// where Syncer reads it.
    /// </summary>
    public async Task<OperationResult<(Stream stream, long length)?>> GetDownloadFileStreamLength(string sid, MFile file, MFileFormat format, long offset, CancellationToken token)
    {
        var location = file.Files.GetType(format).Location;
        // A format with no location is a success holding null, not an error.
        if (location is null) return new OperationResult<(Stream, long)?>(((Stream, long)?)null);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed instead of buffered. The offset lets a download continue part way through.
            var response = await Client.GetAsync(GetUrl("download", [("sid", sid), ("id", location.Id), ("offset", offset.ToString())]), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Only the failed response is disposed. On success the caller reads from the
                // returned stream and owns it.
                response.Dispose();
                return new HttpOperationError(0, response.StatusCode);
            }

            var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // With no Content-Length header, the length is reported as 0.
            return ((Stream, long)?)(stream, response.Content.Headers.ContentLength ?? 0);
        }
        catch (HttpRequestException)
        {
            // Only connection failures are mapped here; a cancelled token still throws to the
            // caller.
            return new NetworkConnectionOperationError();
        }
    }

    /// <summary>
    /// Only the values are escaped, the names are used as they are. For example, ApiUrl "…/api/"
    /// with route "dirs" and query [("sid", "a b")] gives "…/api/dirs?sid=a%20b".
    /// </summary>
    private static string GetUrl(string route, (string Name, string Value)[] query)
        => SettingsStore.Settings.ApiUrl.TrimEnd('/') + "/" + route + (query.Length == 0 ? "" : "?" + string.Join("&", query.Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value))));

    private async Task<OperationResult<T>> Request<T>(HttpMethod method, string route, (string, string)[] query, HttpContent? content, Func<JToken, T> parse, CancellationToken token)
    {
        try
        {
            // Disposing the request also disposes its content once the call ends.
            using var request = new HttpRequestMessage(method, GetUrl(route, query)) { Content = content };
            using var response = await Client.SendAsync(request, token).ConfigureAwait(false);
            // The body is read before the status check so that a non-OK answer can carry it in the
            // error.
            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

            if (response.StatusCode != HttpStatusCode.OK) return new HttpOperationError(0, response.StatusCode, body);

            // A body that is not valid JSON throws JsonReaderException, a JsonException, and
            // becomes an ExceptionOperationError.
            var json = JToken.Parse(body);
            // Only a JSON object with an errorcode key counts as an error; arrays and other
            // objects go to parse.
            if (json is JObject error && error["errorcode"] is not null)
            {
                var code = error.Value<int>("errorcode");
                if (code == (int)HttpErrorCode.SidExpired) OnLoginError();
                return new HttpOperationError(code, HttpStatusCode.OK, error.Value<string>("errormessage"));
            }

            return parse(json);
        }
        catch (HttpRequestException)
        {
            return new NetworkConnectionOperationError();
        }
        catch (JsonException e)
        {
            return new ExceptionOperationError(e);
        }
    }

    #endregion

    #region Parsing

    private static LoginResult ParseLogin(JToken x)
        => new(x.Value<string>("username")!, x.Value<string>("userid")!, x.Value<string>("sid")!);

    /// <summary>
    /// The match ignores case, so "received" gives MFileState.Received. A name with no matching
    /// member throws ArgumentException, and Request does not catch it.
    /// </summary>
    private static MFileState ParseState(JToken x)
        => Enum.Parse<MFileState>(x.Value<string>("state")!, true);

    private static ModificationTimes ParseTimes(JToken x)
    {
        var t = x["modificationtimes"];
        // A missing or null modificationtimes gives the default ModificationTimes.
        return t is null || t.Type == JTokenType.Null ? default
            : new(t.Value<long>("files"), t.Value<long>("metadata"), t.Value<long>("presence"), t.Value<long>("status"));
    }

    /// <summary>
    /// filestotal and sizetotal stay null when absent, and a missing createtime becomes 0.
    /// </summary>
    private static MDirectory ParseDirectory(JToken x)
        => new(x.Value<string>("path")!, x.Value<int?>("filestotal"), x.Value<long?>("sizetotal"), ParseTimes(x), x.Value<long?>("createtime") ?? 0, x.Value<string>("userid")!);

    private static MFile ParseFile(JToken x)
    {
        var files = x["files"]!;
        // jpeg is taken as always present; mov and eps may be absent. The constructor order is
        // jpeg, mov, eps, which differs from the MFileFormat order Jpeg, Eps, Mov.
        return new MFile(x.Value<string>("iid")!, ParseState(x),
            new MFile.ModifyableFilesByExtension(ParseType(files["jpeg"])!, ParseType(files["mov"]), ParseType(files["eps"])),
            x.Value<long?>("registered"), ParseTimes(x), x.Value<string>("directory")!, x.Value<bool>("isarchived"), x.Value<string>("mainfilepath")!);
    }

    private static ModifyableMFileType? ParseType(JToken? x)
    {
        if (x is null || x.Type == JTokenType.Null) return null;

        var location = x["location"];
        // A missing or null location gives a type with no location, which
        // GetDownloadFileStreamLength reports as null.
        return new ModifyableMFileType(x.Value<string>("filename")!, x.Value<long>("size"),
            location is null || location.Type == JTokenType.Null ? null : new MFileType.FileLocation(location.Value<string>("server")!, location.Value<string>("id")!));
    }

    #endregion
}
