using System.Diagnostics;
using NorvoNo.Tests.Support;

namespace NorvoNo.Tests.Cli;

/// <summary>
/// Each command of the built NorvoNo program, run as a user runs it: against the stand-in server,
/// with HOME in a fresh folder, judged by its output and exit code.
/// </summary>
public sealed class CliTests : IClassFixture<StandInServers>, IDisposable
{
    private readonly StandInServers _servers;
    private readonly string _home = Directory.CreateTempSubdirectory("norvono-cli-home-").FullName;

    public CliTests(StandInServers servers) => _servers = servers;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    private string SyncRoot(string teamName) => Path.Combine(_home, "Evmeto", teamName);

    [Fact]
    public async Task Login_refuses_a_wrong_key_and_keeps_none_then_accepts_the_right_one()
    {
        var wrong = await RunAsync("login", "ek_not_a_key");
        Assert.Equal(1, wrong.ExitCode);
        Assert.Contains("Login failed", wrong.Error);
        Assert.Contains("Authenticated : False", (await RunAsync("status")).Output);

        var right = await RunAsync("login", StandInServers.ApiKey);
        Assert.Equal(0, right.ExitCode);
        Assert.Contains("2 team(s) available", right.Output);
        Assert.Contains($"{StandInServers.PersonalTeamId,-16} {StandInServers.PersonalTeamName} (personal)", right.Output);
    }

    [Fact]
    public async Task Teams_list_shows_every_team_and_needs_a_sign_in()
    {
        var signedOut = await RunAsync("teams", "list");
        Assert.Equal(1, signedOut.ExitCode);
        Assert.Contains("401", signedOut.Error);

        await LoginAsync();
        var list = await RunAsync("teams", "list");
        Assert.Equal(0, list.ExitCode);
        Assert.Contains($"{StandInServers.PersonalTeamId,-16} {StandInServers.PersonalTeamName,-30} {true,-10} {false,-10} -", list.Output);
        Assert.Contains($"{StandInServers.SharedTeamId,-16} {StandInServers.SharedTeamName,-30} {false,-10} {false,-10} -", list.Output);
    }

    [Fact]
    public async Task Mount_makes_the_team_folder_and_refuses_an_unknown_team()
    {
        await LoginAsync();

        var unknown = await RunAsync("mount", "team-nope");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("Mount failed: Team 'team-nope' not found", unknown.Error);

        var mount = await RunAsync("mount", StandInServers.PersonalTeamId);
        Assert.Equal(0, mount.ExitCode);
        Assert.Contains("Mounted at " + SyncRoot(StandInServers.PersonalTeamName), mount.Output);
        Assert.True(Directory.Exists(SyncRoot(StandInServers.PersonalTeamName)));
    }

    [Fact]
    public async Task Unmount_removes_a_mounted_team_and_refuses_one_not_mounted()
    {
        await LoginAsync();
        await MountAsync(StandInServers.PersonalTeamId);

        var notMounted = await RunAsync("unmount", StandInServers.SharedTeamId);
        Assert.Equal(1, notMounted.ExitCode);
        Assert.Contains($"Team '{StandInServers.SharedTeamId}' is not mounted", notMounted.Error);

        var unmount = await RunAsync("unmount", StandInServers.PersonalTeamId);
        Assert.Equal(0, unmount.ExitCode);
        Assert.Contains("Unmounted team " + StandInServers.PersonalTeamId, unmount.Output);
        Assert.Contains("Mounted teams : 0", (await RunAsync("status")).Output);
    }

    [Fact]
    public async Task Status_shows_the_sign_in_and_each_team_with_its_mount()
    {
        await LoginAsync();
        await MountAsync(StandInServers.PersonalTeamId);

        var status = await RunAsync("status");
        Assert.Equal(0, status.ExitCode);
        Assert.Contains("Authenticated : True", status.Output);
        Assert.Contains("Mounted teams : 1", status.Output);
        Assert.Contains($"{StandInServers.PersonalTeamName} ({StandInServers.PersonalTeamId}): mounted at {SyncRoot(StandInServers.PersonalTeamName)}", status.Output);
        Assert.Contains($"{StandInServers.SharedTeamName} ({StandInServers.SharedTeamId}): not mounted", status.Output);
    }

    [Fact]
    public async Task Logout_unmounts_every_team_and_forgets_the_key()
    {
        await LoginAsync();
        await MountAsync(StandInServers.PersonalTeamId);

        var logout = await RunAsync("logout");
        Assert.Equal(0, logout.ExitCode);
        Assert.Contains("Logged out. All teams unmounted.", logout.Output);

        var status = await RunAsync("status");
        Assert.Contains("Authenticated : False", status.Output);
        Assert.Contains("Mounted teams : 0", status.Output);
    }

    [Fact]
    public async Task Config_prints_the_stored_and_effective_settings()
    {
        var config = await RunAsync("config");
        Assert.Equal(0, config.ExitCode);
        Assert.Matches(@"Client instance ID : [0-9a-f]{32}", config.Output);
        Assert.Contains("NATS URL (effective): " + _servers.NatsUrl, config.Output);
        Assert.Contains("Sync root base     : " + Path.Combine(_home, "Evmeto"), config.Output);
    }

    [Fact]
    public async Task Diagnostic_reports_the_server_reachable_and_then_down()
    {
        await LoginAsync();

        var up = await RunAsync("diagnostic");
        Assert.Equal(0, up.ExitCode);
        Assert.Contains("API URL          : " + _servers.ApiBaseUrl, up.Output);
        Assert.Contains("API reachable    : OK (2 teams)", up.Output);
        Assert.Contains("Upload queue     : 0 pending", up.Output);

        var down = await RunAsync(["diagnostic"], ("EVMETO_Evmeto__ApiBaseUrl", ClosedPortUrl()));
        Assert.Equal(0, down.ExitCode);
        Assert.Contains("API reachable    : FAIL - ", down.Output);
        Assert.Contains("Mounted teams    : 0", down.Output);
    }

    [Fact]
    public async Task Logs_shows_the_newest_entries_with_their_messages_from_a_level_up()
    {
        await LoginAsync();
        // With the server down, status logs a warning and goes on.
        await RunAsync(["status"], ("EVMETO_Evmeto__ApiBaseUrl", ClosedPortUrl()));

        var warnings = await RunAsync("logs", "--tail", "5", "--level", "Warning");
        Assert.Equal(0, warnings.ExitCode);
        Assert.Matches(@"\] WRN Could not fetch teams for status check", warnings.Output);
        Assert.DoesNotContain("] INF ", warnings.Output);
        Assert.Contains("--- 1 entries from " + Path.Combine(_home, ".local", "share", "Evmeto", "Files", "logs", "norvono-"), warnings.Output);

        var tail = await RunAsync("logs", "--tail", "2");
        Assert.Contains("--- 2 entries from", tail.Output);
        Assert.Contains("] INF SqliteLocalStore initialized", tail.Output);
    }

    [Fact]
    public async Task Autostart_writes_and_removes_the_login_entry()
    {
        var entry = Path.Combine(_home, ".config", "autostart", "NorvoNo.desktop");

        var enable = await RunAsync("autostart", "enable");
        Assert.Equal(0, enable.ExitCode);
        Assert.Contains("Auto-start: Enabled", enable.Output);
        Assert.Contains("Auto-start: Enabled", (await RunAsync("autostart", "status")).Output);

        var disable = await RunAsync("autostart", "disable");
        Assert.Equal(0, disable.ExitCode);
        Assert.False(File.Exists(entry));
        Assert.Contains("Auto-start: Disabled", (await RunAsync("autostart", "status")).Output);
    }

    [Fact]
    public async Task Dehydrate_refuses_a_folder_and_a_file_outside_every_sync_root()
    {
        var folder = await RunAsync("dehydrate", _home);
        Assert.Equal(1, folder.ExitCode);
        Assert.Contains("Error: Path is a directory", folder.Error);

        var outside = Path.Combine(_home, "outside.txt");
        File.WriteAllText(outside, "local only");
        var notSynced = await RunAsync("dehydrate", outside);
        Assert.Equal(1, notSynced.ExitCode);
        Assert.Contains("Error: Path is not under a Evmeto sync root. Registered roots: (none)", notSynced.Error);
        Assert.Equal("local only", File.ReadAllText(outside));
    }

    [Fact]
    public async Task Hydrate_checks_the_path_before_reading()
    {
        var missing = await RunAsync("hydrate", Path.Combine(_home, "missing.txt"));
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Error: File not found: " + Path.Combine(_home, "missing.txt"), missing.Error);

        await LoginAsync();
        await MountAsync(StandInServers.PersonalTeamId);
        var outside = Path.Combine(_home, "outside.txt");
        File.WriteAllText(outside, "local only");
        var notSynced = await RunAsync("hydrate", outside);
        Assert.Equal(1, notSynced.ExitCode);
        Assert.Contains("Registered roots: " + SyncRoot(StandInServers.PersonalTeamName), notSynced.Error);
    }

    [Fact]
    public async Task Storage_lists_copies_both_ways_and_deletes_only_when_confirmed()
    {
        await LoginAsync();

        var root = await RunAsync("storage", "ls");
        Assert.Equal(0, root.ExitCode);
        Assert.Matches(@"(?m)^Documents\s+dir\s+-$", root.Output);
        Assert.Matches(@"(?m)^logo\.png\s+file\s+8$", root.Output);
        var missing = await RunAsync("storage", "ls", "/Nowhere");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Path not found: /Nowhere", missing.Error);

        var local = Path.Combine(_home, "notes.txt");
        File.WriteAllText(local, "notes from the command line\n");
        var bothLocal = await RunAsync("storage", "cp", local, Path.Combine(_home, "copy.txt"));
        Assert.Equal(1, bothLocal.ExitCode);
        Assert.Contains("Exactly one of <src>/<dst> must use the 'evmeto:' prefix", bothLocal.Error);
        var upload = await RunAsync("storage", "cp", local, "evmeto:/Documents/notes.txt");
        Assert.Equal(0, upload.ExitCode);
        Assert.Contains("Uploaded: notes.txt (", upload.Output);
        var back = Path.Combine(_home, "back.txt");
        var download = await RunAsync("storage", "cp", "evmeto:/Documents/notes.txt", back);
        Assert.Equal(0, download.ExitCode);
        Assert.Equal("notes from the command line\n", File.ReadAllText(back));

        var declined = await RunInTerminalAsync("n\n", "storage", "rm", "/Documents/notes.txt");
        Assert.Equal(0, declined.ExitCode);
        Assert.Contains("Delete /Documents/notes.txt? [y/N]", declined.Output);
        Assert.Contains("Cancelled.", declined.Output);
        Assert.Contains("notes.txt", (await RunAsync("storage", "ls", "/Documents")).Output);

        var removed = await RunAsync("storage", "rm", "--yes", "/Documents/notes.txt");
        Assert.Equal(0, removed.ExitCode);
        Assert.DoesNotContain("notes.txt", (await RunAsync("storage", "ls", "/Documents")).Output);
    }

    [Fact]
    public async Task Storage_cp_to_the_root_replaces_a_file_of_the_same_name_there()
    {
        await LoginAsync();
        var local = Path.Combine(_home, "at-root.txt");
        File.WriteAllText(local, "first\n");
        Assert.DoesNotContain("replaced", (await RunAsync("storage", "cp", local, "evmeto:/")).Output);
        File.WriteAllText(local, "second\n");

        var again = await RunAsync("storage", "cp", local, "evmeto:/");
        Assert.Contains("Uploaded: at-root.txt (", again.Output);
        Assert.Contains("- replaced existing file", again.Output);
    }

    // -------------------------------------------------------------------------

    private sealed record Run(int ExitCode, string Output, string Error);

    private async Task LoginAsync()
    {
        var login = await RunAsync("login", StandInServers.ApiKey);
        Assert.True(login.ExitCode == 0, login.Error);
    }

    private async Task MountAsync(string teamId)
    {
        var mount = await RunAsync("mount", teamId);
        Assert.True(mount.ExitCode == 0, mount.Error);
    }

    /// <summary>An https address on this machine where nothing listens.</summary>
    private static string ClosedPortUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"https://localhost:{port}";
    }

    private Task<Run> RunAsync(params string[] args) => RunAsync(args, []);

    private Task<Run> RunAsync(string[] args, params (string Name, string Value)[] settings) =>
        ExecuteAsync(Dotnet, [.. Program, .. args], null, settings);

    /// <summary>Runs the program on a pseudo-terminal (through script(1)), typing <paramref name="input"/>.</summary>
    private Task<Run> RunInTerminalAsync(string input, params string[] args)
    {
        var command = string.Join(' ', new[] { Dotnet }.Concat(Program).Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        return ExecuteAsync("script", ["-qec", command, "/dev/null"], input, []);
    }

    internal static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    /// <summary>
    /// The built program in the test output. Some of its packages are served there by the shared
    /// ASP.NET Core framework (which the server stand-in brings), so it runs with the test output's
    /// runtime settings and dependency list.
    /// </summary>
    internal static string[] Program =>
    [
        "exec",
        "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "NorvoNo.Tests.runtimeconfig.json"),
        "--depsfile", Path.Combine(AppContext.BaseDirectory, "NorvoNo.Tests.deps.json"),
        Path.Combine(AppContext.BaseDirectory, "NorvoNo.dll"),
    ];

    private async Task<Run> ExecuteAsync(string fileName, string[] args, string? input, (string Name, string Value)[] settings)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = _home,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        foreach (var (name, value) in _servers.ProgramEnvironment) psi.Environment[name] = value;
        psi.Environment["HOME"] = _home;
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        foreach (var (name, value) in settings) psi.Environment[name] = value;

        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null) await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"NorvoNo {string.Join(' ', args)} did not finish:\n{await output}\n{await error}");
        }
        return new Run(process.ExitCode, await output, await error);
    }
}
