/*
 * Starts a NATS server and the API server as child processes on free loopback ports, seeds the API
 * server from a JSON document written into a scratch folder, and waits until each one answers
 * before any test runs. InitializeAsync must finish before ApiBaseUrl, NatsUrl, ProgramEnvironment
 * or the helpers are used, because the URLs are only known after it runs. The helpers build API
 * clients with a fixed token, upload files as an outside client would, and inject faults through
 * an admin endpoint guarded by a random key made per instance. Both processes write into one
 * shared output buffer, which is included in the exception when a server fails to start.
 * DisposeAsync kills the processes, disposes the shared HttpClient and deletes the scratch folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NorvoNo.Api;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;

namespace NorvoNo.Tests.Support;

/// <summary>
/// The stand-in Evmeto server (built with the tests) and a nats-server, started on free loopback
/// ports with fresh state from <see cref="DefaultSeed"/>, stopped on dispose. Use as a class fixture.
/// Needs stubs/setup.sh to have run (nats-server, trusted localhost certificate).
/// </summary>
public sealed class StandInServers : IAsyncLifetime
{
    /// <summary>
    /// These values are interpolated into DefaultSeed, so tests can refer to the seeded teams and
    /// the key without parsing the seed; changing one of them changes the seed as well.
    /// </summary>
    public const string ApiKey = "ek_test_owner";
    public const string PersonalTeamId = "team-personal";
    public const string PersonalTeamName = "My Files";
    public const string SharedTeamId = "team-shared";
    public const string SharedTeamName = "Design Team";
    /// <summary>Seeded items of the personal team: /Documents, /Documents/readme.txt, /Documents/Reports, /logo.png.</summary>
    public const string DocumentsId = "itm-documents";
    public const string ReadmeId = "itm-readme";
    public const string ReportsId = "itm-reports";
    public const string LogoId = "itm-logo";
    /// <summary>
    /// DefaultSeed writes the readme content as a literal rather than from this constant, so the
    /// two have to be kept equal by hand.
    /// </summary>
    public const string ReadmeText = "Hello from Evmeto.\n";

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and interpolates only {{...}}. The shared
    /// team's item has no id, so that one is left to the server. The key is owner of the personal
    /// team and member of the shared one.
    /// </summary>
    public static readonly string DefaultSeed = $$"""
        {
          "teams": [
            { "id": "{{PersonalTeamId}}", "name": "{{PersonalTeamName}}", "isPersonal": true, "items": [
              { "id": "{{DocumentsId}}", "name": "Documents", "children": [
                { "id": "{{ReadmeId}}", "name": "readme.txt", "contentType": "text/plain; charset=utf-8", "content": "Hello from Evmeto.\n" },
                { "id": "{{ReportsId}}", "name": "Reports", "children": [] }
              ] },
              { "id": "{{LogoId}}", "name": "logo.png", "contentType": "image/png", "contentBase64": "iVBORw0KGgo=" }
            ] },
            { "id": "{{SharedTeamId}}", "name": "{{SharedTeamName}}", "isPersonal": false, "items": [
              { "name": "Brief.txt", "content": "Shared brief.\n" }
            ] }
          ],
          "apiKeys": [ { "key": "{{ApiKey}}", "teams": { "{{PersonalTeamId}}": "owner", "{{SharedTeamId}}": "member" } } ]
        }
        """;

    /// <summary>
    /// Empty until InitializeAsync has picked the port.
    /// </summary>
    public string ApiBaseUrl { get; private set; } = "";
    /// <summary>
    /// Null until InitializeAsync has started NATS; while it is null, ProgramEnvironment leaves out
    /// the NATS entry.
    /// </summary>
    public string? NatsUrl { get; private set; }
    /// <summary>A scratch folder removed on dispose (the seed lives here; tests may use it too).</summary>
    public string TempDir { get; } = Directory.CreateTempSubdirectory("norvono-test-").FullName;

    /// <summary>The settings the program reads, as environment variables.</summary>
    public IReadOnlyDictionary<string, string> ProgramEnvironment
    {
        get
        {
            // A double underscore separates configuration sections, and the trailing __0 addresses
            // the first element of the AllowedHosts list, following the environment-variable
            // convention of Microsoft.Extensions.Configuration.
            var env = new Dictionary<string, string>
            {
                ["EVMETO_Evmeto__ApiBaseUrl"] = ApiBaseUrl,
                ["EVMETO_Storage__AllowedHosts__0"] = "localhost",
            };
            if (NatsUrl is not null) env["EVMETO_Nats__Url"] = NatsUrl;
            return env;
        }
    }

    /// <summary>
    /// 16 random bytes give 32 hex characters. The key is passed to the server on its command line
    /// and sent back by InjectFaultAsync, and each fixture instance has its own.
    /// </summary>
    private readonly string _adminKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Holds every started process in start order; WaitUntilAsync checks them for early exit and
    /// StopAsync kills them.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Stdout and stderr of all processes are appended from event-handler threads, so every access
    /// takes a lock on this builder.
    /// </summary>
    private readonly StringBuilder _output = new();
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // NATS is started and confirmed reachable first, because its URL is passed to the API
        // server on the server's command line.
        var natsPort = FreePort();
        Start("nats-server", $"-a 127.0.0.1 -p {natsPort}");
        NatsUrl = $"nats://127.0.0.1:{natsPort}";
        // Counts as ready once a TCP connect succeeds; a refused connect throws SocketException,
        // which WaitUntilAsync swallows before retrying.
        await WaitUntilAsync(async () =>
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, natsPort);
            return true;
        }, "nats-server");

        var seedPath = Path.Combine(TempDir, "seed.json");
        await File.WriteAllTextAsync(seedPath, DefaultSeed);
        var port = FreePort();
        // The server assembly is expected next to the test assembly. The paths are quoted so they
        // survive spaces.
        var args = $"\"{Path.Combine(AppContext.BaseDirectory, "EvmetoServer.dll")}\" --Seed \"{seedPath}\" --Port {port}"
            + $" --Admin:Key {_adminKey} --Nats:Url {NatsUrl}";
        // DOTNET_HOST_PATH, when it is set, names the dotnet host. Otherwise plain "dotnet" is
        // looked up on PATH, since the shell is not used.
        Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", args);
        ApiBaseUrl = $"https://localhost:{port}";
        // Polls /health over HTTPS with the shared client. A failed connection or TLS handshake
        // surfaces as HttpRequestException and is retried, and a non-success status counts as not
        // ready yet.
        await WaitUntilAsync(async () => (await _http.GetAsync(ApiBaseUrl + "/health")).IsSuccessStatusCode, "EvmetoServer");
    }

    /// <summary>An API client with a fixed bearer credential (the seeded key by default), e.g. to make server-side changes.</summary>
    public IEvmetoApi CreateApi(string? token = ApiKey) => CreateApi(ApiBaseUrl, new FixedTokenProvider(token));

    /// <summary>The program's API client for <paramref name="baseUrl"/>, with credentials from <paramref name="tokens"/>.</summary>
    public static IEvmetoApi CreateApi(string baseUrl, IAccessTokenProvider tokens) =>
        new ServiceCollection()
            .AddSingleton(tokens)
            .AddEvmetoApiClient(o => o.BaseUrl = baseUrl)
            .BuildServiceProvider()
            .GetRequiredService<IEvmetoApi>();

    /// <summary>Uploads <paramref name="content"/> as a new file, as another client would; returns its id.</summary>
    public async Task<string> UploadFileAsync(string teamId, string? parentId, string name, byte[] content)
    {
        var api = CreateApi();
        // Lowercase hex SHA-256 of the bytes, used both to ask for an upload URL and to confirm
        // the upload.
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        var url = await api.RequestUploadUrlAsync(new UploadUrlRequest(sha, content.Length, "application/octet-stream", name, parentId, true));
        // When the server reports the hash as already present, the byte transfer is skipped and
        // only the confirm step runs.
        if (!url.AlreadyExists)
        {
            // The PUT goes through the plain shared client with no bearer header, straight to the
            // URL the server handed out.
            using var put = await _http.PutAsync(url.UploadUrl, new ByteArrayContent(content));
            put.EnsureSuccessStatusCode();
        }
        // The confirm call yields the id of the new item, which becomes the method's result.
        return await api.ConfirmUploadAsync(new ConfirmUploadRequest(sha, name, "application/octet-stream", content.Length, parentId, teamId, "test"));
    }

    /// <summary>Makes the next request whose path starts with <paramref name="pathPrefix"/> answer <paramref name="status"/>.</summary>
    public async Task InjectFaultAsync(int status, string pathPrefix = "/")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/admin/faults")
        {
            Content = JsonContent.Create(new { status, pathPrefix }),
        };
        // This is the same key that was passed to the server with --Admin:Key; without it the call
        // fails at EnsureSuccessStatusCode.
        request.Headers.Add("X-Admin-Key", _adminKey);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public Task DisposeAsync() => StopAsync();

    private Task StopAsync()
    {
        foreach (var p in _processes)
        {
            try
            {
                // Killing the whole tree also ends any children of the process; WaitForExit then
                // waits at most 5 seconds. InvalidOperationException, for a process that is
                // already gone, is ignored so that the other processes still get stopped.
                if (!p.HasExited) p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            p.Dispose();
        }
        _processes.Clear();
        // The shared client is disposed here, so none of the helpers can be used after disposal.
        _http.Dispose();
        // An IOException during the delete is ignored, so teardown itself does not fail a test
        // run.
        try { Directory.Delete(TempDir, recursive: true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    private void Start(string fileName, string arguments)
    {
        // Running in TempDir keeps any relative files the servers write inside the scratch folder.
        // Redirecting the output requires UseShellExecute to be false.
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = TempDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        Process p;
        try
        {
            p = Process.Start(psi)!;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start throws Win32Exception when the executable cannot be found or started;
            // it is rethrown with a pointer to the setup script.
            throw new InvalidOperationException($"Cannot start {fileName}; run stubs/setup.sh first.", ex);
        }
        // At end of stream e.Data is null, which appends an empty line.
        p.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // Reading asynchronously drains the redirected pipes, so a child process does not block on
        // a full output buffer.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _processes.Add(p);
    }

    private async Task WaitUntilAsync(Func<Task<bool>> ready, string what)
    {
        // Each service gets 60 seconds to become ready, polled every 100 ms.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (await ready()) return;
            }
            catch (Exception ex) when (ex is HttpRequestException or SocketException) { }
            // Waiting also ends early if any started process has exited, including NATS while the
            // API server is being awaited, and the collected log goes into the message.
            if (DateTime.UtcNow > deadline || _processes.Any(p => p.HasExited))
            {
                string log;
                lock (_output) log = _output.ToString();
                throw new InvalidOperationException($"{what} did not start:\n{log}");
            }
            await Task.Delay(100);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port; the listener is stopped again so
        // the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Hands out one credential and never refreshes.</summary>
    private sealed class FixedTokenProvider(string? token) : IAccessTokenProvider
    {
        /// <summary>
        /// The event accessors discard handlers, so subscribers are never called.
        /// </summary>
        public event EventHandler? SessionExpired { add { } remove { } }
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(token);
        /// <summary>
        /// Always answers false, so a rejected token is never swapped for another one.
        /// </summary>
        public Task<bool> TryRefreshAfterUnauthorizedAsync(string rejectedAccessToken, CancellationToken ct = default) => Task.FromResult(false);
    }
}
