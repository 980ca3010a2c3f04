/*
 * Every test runs against a temporary profile: XDG_CONFIG_HOME points at a temporary folder before
 * SettingsStore is first read. Tests that talk to the server start the stand-in server once, on a
 * free loopback port, with its data folder under the same temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TelbeZo.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeZo.Tests;

public static class TestEnvironment
{
    public const string Password = "secret";

    public static readonly string Root = Directory.CreateTempSubdirectory("telbezo-tests-").FullName;

    public static string Data => Path.Combine(Root, "data");

    private static readonly Lazy<string> Server = new(StartServer);

    [ModuleInitializer]
    internal static void SetProfile() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));

    /// <summary>
    /// The server's address; users alice, bob, carol, dave, erin, frank and gina to mona sign in as NAME@example.com, and the
    /// Google link signs in alice.
    /// </summary>
    public static string ServerUrl => Server.Value;

    public static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>
    /// Writes a remote file of the user's tree, creating its folder.
    /// </summary>
    public static void WriteRemote(string user, string path, string content)
    {
        var full = Path.Combine(Data, user, path.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    public static LoginResult SignIn(string user)
    {
        _ = ServerUrl;
        var result = new Api().AuthenticateAsync(user + "@example.com", Password, CancellationToken.None, "#compatibility", "#compatibility").Result;
        Assert.True(result.Success);
        return result.Result;
    }

    private static string StartServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string[] users = ["alice", "bob", "carol", "dave", "erin", "frank", "gina", "hank", "ivan", "judy", "kate", "liam", "mona"];
        foreach (var user in users) Directory.CreateDirectory(Path.Combine(Data, user));

        StubServer.StubServer.Start(["--port", port.ToString(), "--data", Data, "--external", "Google:alice",
            .. users.SelectMany(x => new[] { "--user", $"{x}@example.com:{Password}:{x}" })]);

        var url = $"http://127.0.0.1:{port}/";
        SettingsStore.Settings.ApiUrl = url;
        return url;
    }
}
