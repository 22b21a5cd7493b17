/*
 * Builds the command-line interface as a System.CommandLine tree, with one builder method per
 * top-level command, each declaring its arguments and options and registering an async action.
 * Build passes the host's service provider to every builder except start, and each action resolves
 * its services only when that command runs. Actions write to the console and return a process exit
 * code: 0 on success, 1 for rejected input or reported failures, or whatever
 * CliErrorReporter.Report or the browser login flow returns. The start command receives the whole
 * host because it starts and stops the host around the sync engine and waits for cancellation. The
 * storage subcommands share the prefix helpers and build a fresh StorageCliOperations on each run.
 */
using System.CommandLine;
using System.Diagnostics;
using NorvoNo.Api;
using NorvoNo.Api.Auth;
using NorvoNo.Core;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Exceptions;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Storage;
using NorvoNo.Core.Sync;
using NorvoNo.Nats;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace NorvoNo.App.Cli;

/// <summary>
/// Static holder for the command builders. It keeps no state of its own apart from the invocation
/// settings at the bottom, so building the tree twice yields two independent command trees.
/// </summary>
public static class CommandBuilder
{
    /// <summary>
    /// Assembles the root command. The order of the Add calls only sets the order in which
    /// subcommands are listed in help output; parsing does not depend on it.
    /// </summary>
    public static RootCommand Build(IHost host)
    {
        // A null host is rejected here, before any builder captures its provider in a closure that
        // would fail only later, when a command runs.
        ArgumentNullException.ThrowIfNull(host);
        var services = host.Services;

        // The description string is the text shown at the top of the root help output.
        var root = new RootCommand("NorvoNo - Windows Cloud Files sync client");

        root.Add(BuildLoginCommand(services));
        root.Add(BuildTeamsCommand(services));
        root.Add(BuildMountCommand(services));
        root.Add(BuildUnmountCommand(services));
        root.Add(BuildStatusCommand(services));
        root.Add(BuildLogoutCommand(services));
        root.Add(BuildConfigCommand(services));
        // Only start gets the host itself, because it must call StartAsync and StopAsync on it;
        // every other command needs just the service provider.
        root.Add(BuildStartCommand(host));
        root.Add(BuildDiagnosticCommand(services));
        root.Add(BuildLogsCommand(services));
        root.Add(BuildAutoStartCommand(services));
        root.Add(BuildDehydrateCommand(services));
        root.Add(BuildHydrateCommand(services));
        root.Add(BuildStorageCommand(services));

        return root;
    }

    // -------------------------------------------------------------------------
    // login
    // -------------------------------------------------------------------------

    /// <param name="stdout">Destination for success output. Defaults to <see cref="Console.Out"/>.</param>
    /// <param name="stderr">Destination for error output. Defaults to <see cref="Console.Error"/>.</param>
    internal static Command BuildLoginCommand(
        IServiceProvider services,
        TextWriter? stdout = null,
        TextWriter? stderr = null)
    {
        // Arity ZeroOrOne makes the key optional, so a bare "login" parses and falls through to
        // the browser flow further down.
        var apiKeyArg = new Argument<string?>("api-key")
        {
            Description = "Evmeto API key with write capability (omit to sign in with the browser)",
            Arity = ArgumentArity.ZeroOrOne,
        };

        // The flag is only checked for conflict with a key. Leaving it off does not stop the
        // browser flow when no key is given.
        var browserOpt = new Option<bool>("--browser")
        {
            Description = "Sign in with the browser (OAuth2 + PKCE). This is the default when no API key is given",
        };

        var cmd = new Command("login", "Authenticate with Evmeto using an API key or the browser");
        cmd.Add(apiKeyArg);
        cmd.Add(browserOpt);

        // stdout and stderr are captured from the builder call, so a test can pass writers once
        // and observe every run of the action.
        cmd.SetAction(async (parseResult, ct) =>
        {
            var apiKey = parseResult.GetValue(apiKeyArg);
            var browser = parseResult.GetValue(browserOpt);
            // Falling back at invocation time, not at build time, means Console.Out and
            // Console.Error are read only when the command actually runs.
            var output = stdout ?? Console.Out;
            var error = stderr ?? Console.Error;
            // The interface is resolved here, while the other account commands resolve the
            // concrete OnboardingService type.
            var onboarding = services.GetRequiredService<IOnboardingService>();

            // Passing both a key and --browser is rejected with exit code 1 before any service
            // call is made.
            if (browser && !string.IsNullOrWhiteSpace(apiKey))
            {
                error.WriteLine("Login failed: use either an API key or --browser, not both.");
                return 1;
            }

            // A missing, empty or whitespace-only key selects the browser flow. For example,
            // "login" and 'login "  "' both take this branch, and the exit code comes from the
            // browser login operations.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                var ops = new BrowserLoginCliOperations(onboarding, output, error);
                return await ops.LoginAsync(ct);
            }

            try
            {
                // The null-forgiving operator is justified because the IsNullOrWhiteSpace check
                // above has already returned for null.
                var teams = await onboarding.LoginAsync(apiKey!, ct);
                output.WriteLine($"Login successful. {teams.Count} team(s) available:");
                foreach (var team in teams)
                {
                    // The id is left-aligned in 16 columns. A team with id "t1" named "Docs" that
                    // is personal prints as two spaces, "t1" padded to 16 characters, then "Docs
                    // (personal)".
                    output.WriteLine($"  {team.Id,-16} {team.Name}{(team.IsPersonal ? " (personal)" : "")}");
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is passed to CliErrorReporter along with
                // the chosen error writer, and its return value becomes the exit code.
                return CliErrorReporter.Report("Login failed", ex, error);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // teams list
    // -------------------------------------------------------------------------

    private static Command BuildTeamsCommand(IServiceProvider services)
    {
        // A container command with no action of its own, so invoking "teams" alone runs no
        // handler; list is its only subcommand.
        var teams = new Command("teams", "Manage team sync roots");
        teams.Add(BuildTeamsListCommand(services));
        return teams;
    }

    private static Command BuildTeamsListCommand(IServiceProvider services)
    {
        var cmd = new Command("list", "List available teams and their mount status");

        cmd.SetAction(async (_, ct) =>
        {
            // The concrete OnboardingService is resolved, so it must be registered under that type
            // in the container.
            var service = services.GetRequiredService<OnboardingService>();
            try
            {
                var statuses = await service.GetTeamsWithStatusAsync(ct);
                // The header widths (16, 30, 10, 10) match the row format below so the columns
                // line up. The 90-dash rule underlines the header.
                Console.WriteLine($"{"ID",-16} {"Name",-30} {"Personal",-10} {"Mounted",-10} {"Local Path"}");
                Console.WriteLine(new string('-', 90));
                foreach (var s in statuses)
                {
                    // A team without a local path prints "-" in the last column. The boolean
                    // columns print as True or False.
                    Console.WriteLine($"{s.Team.Id,-16} {s.Team.Name,-30} {s.Team.IsPersonal,-10} {s.IsMounted,-10} {s.LocalPath ?? "-"}");
                }

                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Error", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // mount
    // -------------------------------------------------------------------------

    private static Command BuildMountCommand(IServiceProvider services)
    {
        // The argument is required by its default arity, so the parser rejects "mount" with no
        // team id before the action runs.
        var teamIdArg = new Argument<string>("team-id") { Description = "Team ID to mount as a sync root" };

        var cmd = new Command("mount", "Mount a team as a Windows Cloud Files sync root");
        cmd.Add(teamIdArg);

        cmd.SetAction(async (parseResult, ct) =>
        {
            // GetValue can return null for a reference type, so an empty string is passed on
            // instead. Validating the id is left to MountTeamAsync.
            var teamId = parseResult.GetValue(teamIdArg) ?? string.Empty;
            var service = services.GetRequiredService<OnboardingService>();
            try
            {
                // The token is passed by name, which suggests MountTeamAsync has other optional
                // parameters before it that keep their defaults here.
                var mount = await service.MountTeamAsync(teamId, ct: ct);
                Console.WriteLine("Mounted at " + mount.LocalPath);
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Mount failed", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // unmount
    // -------------------------------------------------------------------------

    private static Command BuildUnmountCommand(IServiceProvider services)
    {
        var teamIdArg = new Argument<string>("team-id") { Description = "Team ID to unmount" };

        var cmd = new Command("unmount", "Remove a team sync root from Windows (keeps local files)");
        cmd.Add(teamIdArg);

        cmd.SetAction(async (parseResult, ct) =>
        {
            // As with mount, a null parse result becomes an empty string, and OnboardingService
            // decides what an empty id means.
            var teamId = parseResult.GetValue(teamIdArg) ?? string.Empty;
            var service = services.GetRequiredService<OnboardingService>();
            try
            {
                // The success line echoes the id as the user typed it, not a value returned by the
                // service.
                await service.UnmountTeamAsync(teamId, ct);
                Console.WriteLine("Unmounted team " + teamId);
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Unmount failed", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // status
    // -------------------------------------------------------------------------

    private static Command BuildStatusCommand(IServiceProvider services)
    {
        var cmd = new Command("status", "Show current authentication and sync status");

        // This action has no try/catch, so an exception from GetStatusAsync leaves the action
        // instead of being routed through CliErrorReporter.
        cmd.SetAction(async (_, ct) =>
        {
            var service = services.GetRequiredService<OnboardingService>();
            var status = await service.GetStatusAsync(ct);
            Console.WriteLine($"Authenticated : {status.IsAuthenticated}");
            Console.WriteLine($"Mounted teams : {status.MountedTeamCount}");

            // The per-team list is printed only when there is at least one team, so an empty
            // status shows just the two summary lines.
            if (status.Teams.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Teams:");
                foreach (var ts in status.Teams)
                {
                    var mounted = ts.IsMounted ? "mounted at " + ts.LocalPath : "not mounted";
                    Console.WriteLine($"  {ts.Team.Name} ({ts.Team.Id}): {mounted}");
                }
            }

            return 0;
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // logout
    // -------------------------------------------------------------------------

    private static Command BuildLogoutCommand(IServiceProvider services)
    {
        var cmd = new Command("logout", "Remove API key and unmount all teams");

        cmd.SetAction(async (_, ct) =>
        {
            var service = services.GetRequiredService<OnboardingService>();
            try
            {
                // The success message is printed only after LogoutAsync completes. If it throws,
                // the message is not shown and the error is reported instead.
                await service.LogoutAsync(ct);
                Console.WriteLine("Logged out. All teams unmounted.");
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Logout failed", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // config
    // -------------------------------------------------------------------------

    private static Command BuildConfigCommand(IServiceProvider services)
    {
        var cmd = new Command("config", "Print current configuration");

        cmd.SetAction(async (_, ct) =>
        {
            var configService = services.GetRequiredService<IConfigService>();
            var config = await configService.GetConfigAsync(ct);

            // The stored URL comes from the persisted config, and the effective one comes from the
            // bound NatsOptions. Printing both side by side makes it visible when the options
            // binding holds a different value from the stored config.
            var natsOptions = services.GetRequiredService<IOptions<NatsOptions>>().Value;
            var effectiveNatsUrl = natsOptions.Url;

            Console.WriteLine("Client instance ID : " + config.ClientInstanceId);
            Console.WriteLine("API base URL       : " + config.ApiBaseUrl);
            Console.WriteLine("NATS URL (stored)  : " + config.NatsUrl);
            Console.WriteLine("NATS URL (effective): " + effectiveNatsUrl);
            Console.WriteLine("Sync root base     : " + config.SyncRootBasePath);
            Console.WriteLine($"Provider ID        : {config.ProviderId}");
            Console.WriteLine($"Telemetry enabled  : {config.TelemetryEnabled}");

            return 0;
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // start
    // -------------------------------------------------------------------------

    private static Command BuildStartCommand(IHost host)
    {
        var cmd = new Command("start", "Start the sync engine (stays running until Ctrl+C)");

        cmd.SetAction(async (_, ct) =>
        {
            // The engine is resolved before the host starts, so a missing registration fails at
            // once and is reported through the general catch below.
            var engine = host.Services.GetRequiredService<SyncEngine>();

            try
            {
                Console.WriteLine("Starting NorvoNo sync engine...");
                // The host is started before the engine and stopped after it, so services the
                // engine depends on are up for its whole lifetime.
                await host.StartAsync(ct);
                await engine.StartAsync(ct);

                Console.WriteLine("Sync engine running. Press Ctrl+C to stop.");
                // The action blocks on this task until the token is cancelled, for example by
                // Ctrl+C. TrySetResult tolerates the callback running more than once, and Register
                // runs it immediately if the token is already cancelled.
                var tcs = new TaskCompletionSource();
                ct.Register(() => tcs.TrySetResult());
                await tcs.Task;

                Console.WriteLine("Shutting down sync engine...");
                // CancellationToken.None is used because ct is already cancelled at this point;
                // passing ct would let the shutdown calls abort before the engine and host have
                // stopped.
                await engine.StopAsync(CancellationToken.None);
                await host.StopAsync(CancellationToken.None);
                Console.WriteLine("Sync engine stopped.");
                return 0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation that surfaces as an exception, for example during host or engine
                // startup, counts as a normal stop with exit code 0, not as an error.
                Console.WriteLine("Sync engine stopped.");
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Sync engine error", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // diagnostic
    // -------------------------------------------------------------------------

    private static Command BuildDiagnosticCommand(IServiceProvider services)
    {
        // Each section below runs in turn. Only the API check is guarded, so a failure in the
        // config, store or queue steps ends the action with an exception.
        var cmd = new Command("diagnostic", "Check system status: API, NATS, SQLite, upload queue");

        cmd.SetAction(async (_, ct) =>
        {
            Console.WriteLine("NorvoNo diagnostic");
            Console.WriteLine(new string('-', 50));

            // Config
            var configService = services.GetRequiredService<IConfigService>();
            // The stored config supplies the sync root and provider id. The API and NATS URLs are
            // instead read from the bound options, the values the clients actually use.
            var config = await configService.GetConfigAsync(ct);
            var natsOpts = services.GetRequiredService<IOptions<NatsOptions>>();
            // The URL the API client calls, which is what the reachability check below tests.
            Console.WriteLine("API URL          : " + services.GetRequiredService<IOptions<EvmetoApiOptions>>().Value.BaseUrl);
            // Only the effective NATS URL is shown here, unlike the config command, which also
            // prints the stored one.
            Console.WriteLine("NATS URL (eff.)  : " + natsOpts.Value.Url);
            Console.WriteLine("Sync root base   : " + config.SyncRootBasePath);
            Console.WriteLine($"Provider ID      : {config.ProviderId}");

            // Telemetry
            var telEnv = Environment.GetEnvironmentVariable("OTEL_ENABLED");
            // The check is an exact, case-sensitive match, so "True" or "1" reports disabled. This
            // reads the environment variable, not config.TelemetryEnabled.
            Console.WriteLine("Telemetry        : " + (telEnv == "true" ? "enabled" : "disabled"));

            // API reachability
            var api = services.GetRequiredService<IEvmetoApi>();
            // Write without a newline keeps the OK or FAIL result that follows on the same line as
            // the label.
            Console.Write("API reachable    : ");
            try
            {
                // Ping by fetching teams.
                var teams = await api.GetTeamsAsync(ct);
                // The colour is reset right after the line so that later output is not green. The
                // failure branch does the same with red.
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"OK ({teams.Count} teams)");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is caught and shown as its message, so
                // the remaining checks still run when the API cannot be reached.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("FAIL - " + ex.Message);
                Console.ResetColor();
            }

            // SQLite
            var store = services.GetRequiredService<ILocalStore>();
            var roots = await store.GetSyncRootsAsync(ct);
            Console.WriteLine($"Mounted teams    : {roots.Count}");
            foreach (var root in roots)
            {
                // One cursor lookup runs per mounted root, in sequence. A null cursor means the
                // root has never completed a sync.
                var cursor = await store.GetSyncCursorAsync(root.TeamId, ct);
                Console.WriteLine($"  {root.TeamId,-16} -> {root.LocalPath}");
                // The "O" round-trip format prints the full-precision ISO 8601 timestamp of the
                // last sync position.
                Console.WriteLine($"    cursor: {cursor?.ToString("O") ?? "none (no sync yet)"}");
            }

            // Upload queue
            var queue = services.GetRequiredService<IUploadQueue>();
            var pending = await queue.GetPendingAsync(ct);
            Console.WriteLine($"Upload queue     : {pending.Count} pending");
            // Failed jobs are counted within the pending list. With 5 pending jobs of which 2 are
            // Failed, the output is "5 pending" followed by "WARNING: 2 failed jobs".
            if (pending.Any(j => j.State == UploadJobState.Failed))
                Console.WriteLine($"  WARNING: {pending.Count(j => j.State == UploadJobState.Failed)} failed jobs");

            // The exit code is 0 even when the API check printed FAIL, so scripts must read the
            // output, not the exit code, to detect problems.
            return 0;
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // logs
    // -------------------------------------------------------------------------

    private static Command BuildLogsCommand(IServiceProvider services)
    {
        // Without --tail the count is 50. The value feeds TakeLast below, where zero or a negative
        // number yields no entries.
        var tailOpt = new Option<int>("--tail")
        {
            Description = "Number of lines to show",
            DefaultValueFactory = _ => 50
        };
        var levelOpt = new Option<string>("--level")
        {
            Description = "Minimum level (Debug/Information/Warning/Error)",
            DefaultValueFactory = _ => "Information"
        };

        var cmd = new Command("logs", "Show application logs");
        cmd.Add(tailOpt);
        cmd.Add(levelOpt);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var tail = parseResult.GetValue(tailOpt);
            // The fallback covers a null parse result. Any unrecognised text is mapped to
            // Information by the switch further down.
            var level = parseResult.GetValue(levelOpt) ?? "Information";

            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The log directory is fixed under the user's local application data folder and does
            // not come from configuration.
            var logDir = Path.Combine(appDataDir, "Evmeto", "Files", "logs");

            // A missing directory is not an error: a message is printed and the exit code is 0.
            if (!Directory.Exists(logDir))
            {
                Console.WriteLine($"Log directory not found: {logDir}");
                return 0;
            }

            // JSON and plain-text matches are pooled and the most recently written file wins,
            // regardless of its extension.
            var logFile = Directory.EnumerateFiles(logDir, "norvono*.json")
                .Concat(Directory.EnumerateFiles(logDir, "norvono*.log"))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (logFile is null)
            {
                // When nothing matches the name patterns, every file in the directory is listed so
                // the user can see what is there instead.
                var available = Directory.EnumerateFiles(logDir).Select(Path.GetFileName).ToList();
                if (available.Count == 0)
                    Console.WriteLine($"No log files found in: {logDir}");
                else
                {
                    Console.WriteLine($"No NorvoNo logs found. Available files in {logDir}:");
                    foreach (var f in available) Console.WriteLine($"  {f}");
                }
                return 0;
            }

            // The input is compared in upper case. "warn" becomes "Warning", "info" becomes
            // "Information", and an unknown word such as "trace" falls back to "Information".
            var minLevel = level.ToUpperInvariant() switch
            {
                "DEBUG" => "Debug",
                "INFORMATION" or "INFO" => "Information",
                "WARNING" or "WARN" => "Warning",
                "ERROR" => "Error",
                "FATAL" => "Fatal",
                _ => "Information",
            };

            // The position in this array is the severity rank used for filtering, from Verbose at
            // 0 to Fatal at 5.
            var levelOrder = new[] { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" };
            int Rank(string name)
            {
                // The name is matched without regard to case, so "warning" and "Warning" both rank
                // 3.
                var index = Array.FindIndex(levelOrder, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                // An unknown level name ranks 2, the same as Information. An entry with level
                // "Notice" is therefore shown whenever the minimum is Information or lower.
                return index < 0 ? 2 : index;
            }

            // The filter runs in a fixed order. It skips blank lines, silently drops lines that
            // are not valid JSON, keeps entries at or above the minimum rank, and only then takes
            // the last "tail" entries. So "--tail 50 --level Error" shows the 50 newest errors,
            // not the errors among the 50 newest lines. An entry with no "@l" property is an
            // Information entry (the compact JSON format omits that level). Plain-text ".log"
            // files parse to nothing and show zero entries.
            var lines = (await File.ReadAllLinesAsync(logFile, ct))
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => { try { using var d = System.Text.Json.JsonDocument.Parse(l); return (System.Text.Json.JsonElement?)d.RootElement.Clone(); } catch { return null; } })
                .Where(j => j is not null)
                .Where(j => Rank(j!.Value.TryGetProperty("@l", out var lvlEl)
                                ? lvlEl.GetString() ?? "Information" : "Information") >= Rank(minLevel))
                .TakeLast(tail)
                .ToList();

            foreach (var doc in lines)
            {
                // Entries without "@t" get an empty timestamp, and those without "@m" an empty
                // message.
                var ts = doc!.Value.TryGetProperty("@t", out var t) ? t.GetString() : "";
                var msg = doc.Value.TryGetProperty("@m", out var m) ? m.GetString() : "";
                // A missing or null "@l" is treated as Information for display, as in the filter
                // above.
                var lvl = doc.Value.TryGetProperty("@l", out var l) ? l.GetString() ?? "INF" : "INF";
                // "@x" holds exception text in the compact JSON format. It is printed on an
                // indented line below the entry only when present and non-empty.
                var ex = doc.Value.TryGetProperty("@x", out var x) ? x.GetString() : null;

                // Only the four named levels get their own tag. Information, Verbose and any
                // unknown value all display as INF.
                var levelAbbr = lvl.ToUpperInvariant() switch
                {
                    "DEBUG" => "DBG", "WARNING" => "WRN", "ERROR" => "ERR", "FATAL" => "FTL", _ => "INF"
                };

                // The range keeps the first 19 characters, which for an ISO 8601 timestamp is the
                // date and time to the second, dropping fractions and offset.
                Console.WriteLine($"[{ts?[..19]}] {levelAbbr} {msg}");
                if (!string.IsNullOrEmpty(ex)) Console.WriteLine($"  {ex}");
            }

            // The footer reports how many entries passed the filter and which file they came from,
            // so an empty result still names the file that was read.
            Console.WriteLine($"--- {lines.Count} entries from {logFile} ---");
            return 0;
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // autostart
    // -------------------------------------------------------------------------

    private static Command BuildAutoStartCommand(IServiceProvider services)
    {
        // Each subcommand resolves the auto-start service with GetService rather than
        // GetRequiredService, so an unregistered service is reported as unsupported instead of
        // throwing.
        var parent = new Command("autostart", "Manage auto-start on login");

        var enable = new Command("enable", "Enable auto-start when user logs in");
        enable.SetAction(async (_, ct) =>
        {
            // Without the service, enable exits with 1, as does disable. The status subcommand
            // treats the same case as a normal answer and exits with 0.
            var svc = services.GetService<IAutoStartService>();
            if (svc is null) { Console.Error.WriteLine("Auto-start service not available on this platform"); return 1; }
            // The state returned by EnableAsync is printed as-is, so the user sees what the
            // service reports, not just a fixed confirmation.
            var state = await svc.EnableAsync(ct);
            Console.WriteLine($"Auto-start: {state}");
            return 0;
        });

        var disable = new Command("disable", "Disable auto-start");
        disable.SetAction(async (_, ct) =>
        {
            var svc = services.GetService<IAutoStartService>();
            if (svc is null) { Console.Error.WriteLine("Auto-start service not available on this platform"); return 1; }
            await svc.DisableAsync(ct);
            Console.WriteLine("Auto-start disabled");
            return 0;
        });

        var statusSub = new Command("status", "Show current auto-start state");
        statusSub.SetAction(async (_, ct) =>
        {
            var svc = services.GetService<IAutoStartService>();
            // A missing service is reported on standard output with exit code 0, since "not
            // supported" is a valid status answer.
            if (svc is null) { Console.WriteLine("Auto-start: not supported"); return 0; }
            var state = await svc.GetStateAsync(ct);
            Console.WriteLine($"Auto-start: {state}");
            return 0;
        });

        parent.Add(enable);
        parent.Add(disable);
        parent.Add(statusSub);
        return parent;
    }

    // -------------------------------------------------------------------------
    // dehydrate
    // -------------------------------------------------------------------------

    private static Command BuildDehydrateCommand(IServiceProvider services)
    {
        var pathArg = new Argument<string>("path") { Description = "Absolute path to a hydrated placeholder file to dehydrate" };

        // The long description doubles as help text explaining what dehydration means for the
        // user.
        var cmd = new Command("dehydrate", "Remove local content of a synced file (free up disk space). The file stays visible in Explorer as an online-only placeholder and will be re-downloaded automatically when opened.");
        cmd.Add(pathArg);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var path = parseResult.GetValue(pathArg) ?? string.Empty;
            // The hydration service is optional, as with auto-start; without it the command exits
            // with 1 before touching the path.
            var svc = services.GetService<IHydrationService>();
            if (svc is null)
            {
                Console.Error.WriteLine("Dehydration service not available on this platform");
                return 1;
            }
            try
            {
                // Failures come back through two channels: an error string, printed with exit code
                // 1, or an exception, sent to CliErrorReporter.
                var error = await svc.DehydrateAsync(path, ct);
                if (error is not null)
                {
                    Console.Error.WriteLine("Error: " + error);
                    return 1;
                }
                Console.WriteLine("Dehydrated: " + path);
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Dehydrate failed", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // hydrate
    // -------------------------------------------------------------------------

    private static Command BuildHydrateCommand(IServiceProvider services)
    {
        // The path is passed to the service as typed, with no check here that it is absolute.
        var pathArg = new Argument<string>("path") { Description = "Absolute path to a dehydrated placeholder file to hydrate" };

        var cmd = new Command("hydrate", "Force-download a cloud placeholder file to local disk. Useful for pre-populating files before going offline.");
        cmd.Add(pathArg);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var path = parseResult.GetValue(pathArg) ?? string.Empty;
            var svc = services.GetService<IHydrationService>();
            if (svc is null)
            {
                Console.Error.WriteLine("Hydration service not available on this platform");
                return 1;
            }
            try
            {
                // As with dehydrate, a non-null error string means failure, and null means the
                // file was hydrated.
                var error = await svc.HydrateAsync(path, ct);
                if (error is not null)
                {
                    Console.Error.WriteLine("Error: " + error);
                    return 1;
                }
                Console.WriteLine("Hydrated: " + path);
                return 0;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("Hydrate failed", ex);
            }
        });

        return cmd;
    }

    // -------------------------------------------------------------------------
    // storage (ls / cp / rm)
    // -------------------------------------------------------------------------

    private const string EvmetoPrefix = "evmeto:";

    /// <summary>True when the path argument addresses Evmeto storage rather than the local filesystem.</summary>
    private static bool IsEvmetoUri(string value) => value.StartsWith(EvmetoPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Callers must check IsEvmetoUri first. The prefix is removed by length alone, so for
    /// example "evmeto:/docs/a.txt" becomes "/docs/a.txt".
    /// </summary>
    private static string StripEvmetoPrefix(string value) => value[EvmetoPrefix.Length..];

    /// <summary>
    /// Console-facing wrapper around <see cref="StorageCliOperations"/> that wires
    /// resolved CLI services into the testable command-handling class.
    /// </summary>
    private static StorageCliOperations BuildStorageOps(IServiceProvider services) =>
        new(
            services.GetRequiredService<IEvmetoApi>(),
            services.GetRequiredService<IFileHasher>(),
            services.GetRequiredService<IHttpClientFactory>());

    /// <summary>
    /// The storage subcommands share the prefix helpers and BuildStorageOps.
    /// </summary>
    private static Command BuildStorageCommand(IServiceProvider services)
    {
        var cmd = new Command("storage", "Manage files/folders in Evmeto storage");
        cmd.Add(BuildStorageLsCommand(services));
        cmd.Add(BuildStorageCpCommand(services));
        cmd.Add(BuildStorageRmCommand(services));
        return cmd;
    }

    private static Command BuildStorageLsCommand(IServiceProvider services)
    {
        // The default makes the argument optional, so "storage ls" lists the root directory.
        var pathArg = new Argument<string>("path")
        {
            Description = "Remote directory path to list (default: root)",
            DefaultValueFactory = _ => "/",
        };

        var cmd = new Command("ls", "List the contents of a storage directory");
        cmd.Add(pathArg);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var path = parseResult.GetValue(pathArg) ?? "/";
            // A new operations object is built on each run from services resolved at that moment.
            var ops = BuildStorageOps(services);
            try
            {
                var result = await ops.LsAsync(path, ct);
                // A failed result carries its own message and exits with 1. A missing path instead
                // arrives as ItemNotFoundException, handled below.
                if (!result.Success)
                {
                    Console.Error.WriteLine(result.Error);
                    return 1;
                }

                // The column widths 40, 10 and 12 match the row format below. The size column is
                // right-aligned so numbers line up by their last digit.
                Console.WriteLine($"{"Name",-40} {"Type",-10} {"Size",12}");
                Console.WriteLine(new string('-', 64));
                foreach (var item in result.Items)
                {
                    var type = item.IsDirectory ? "dir" : "file";
                    // Directories show "-" because only files carry a meaningful size.
                    var size = item.IsDirectory ? "-" : item.Size.ToString();
                    Console.WriteLine($"{item.Name,-40} {type,-10} {size,12}");
                }

                return 0;
            }
            catch (ItemNotFoundException)
            {
                // The not-found message echoes the path exactly as the user typed it.
                Console.Error.WriteLine("Path not found: " + path);
                return 1;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("ls failed", ex);
            }
        });

        return cmd;
    }

    private static Command BuildStorageCpCommand(IServiceProvider services)
    {
        // The direction is set by which argument carries the storage prefix, not by argument
        // position.
        var srcArg = new Argument<string>("src") { Description = "Source path (local path, or evmeto:/path for storage)" };
        var dstArg = new Argument<string>("dst") { Description = "Destination path (local path, or evmeto:/path for storage)" };

        // The option is null when omitted, and null is passed to UploadAsync, which then detects
        // the type itself.
        var contentTypeOption = new Option<string?>("--content-type")
        {
            Description = "Override the auto-detected Content-Type for an upload (ignored for downloads). Auto-detection is by destination file extension.",
        };

        var cmd = new Command("cp", "Copy a file to or from Evmeto storage (prefix a path with 'evmeto:' to address storage). Uploads always use the direct (non-chunked) protocol - see preferDirect in upload-url.");
        cmd.Add(srcArg);
        cmd.Add(dstArg);
        cmd.Add(contentTypeOption);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var src = parseResult.GetValue(srcArg) ?? string.Empty;
            var dst = parseResult.GetValue(dstArg) ?? string.Empty;
            var contentType = parseResult.GetValue(contentTypeOption);

            var srcIsStorage = IsEvmetoUri(src);
            var dstIsStorage = IsEvmetoUri(dst);

            // Exactly one side must be remote. "evmeto:/a.txt C:\a.txt" is a download, "C:\a.txt
            // evmeto:/a.txt" an upload, and two local or two prefixed paths are rejected with exit
            // code 1. The match is case-sensitive, so "EVMETO:/a" counts as local.
            if (srcIsStorage == dstIsStorage)
            {
                Console.Error.WriteLine("Exactly one of <src>/<dst> must use the 'evmeto:' prefix (storage-to-storage and local-to-local copies are not supported)");
                return 1;
            }

            var ops = BuildStorageOps(services);
            try
            {
                if (srcIsStorage)
                {
                    // Only the remote side is stripped. With src "evmeto:/docs/a.txt" the download
                    // reads "/docs/a.txt", and dst stays a local path.
                    var result = await ops.DownloadAsync(StripEvmetoPrefix(src), dst, ct);
                    if (!result.Success)
                    {
                        Console.Error.WriteLine(result.Error);
                        return 1;
                    }
                    // The printed path comes from the result, not from dst, so it shows the
                    // location actually written.
                    Console.WriteLine("Downloaded: " + result.LocalPath);
                    return 0;
                }
                else
                {
                    // The content type is passed only on the upload path, which is why the option
                    // has no effect on downloads.
                    var result = await ops.UploadAsync(src, StripEvmetoPrefix(dst), contentType, ct);
                    if (!result.Success)
                    {
                        Console.Error.WriteLine(result.Error);
                        return 1;
                    }
                    // Replaced tells an overwrite apart from a new file. Both cases exit with 0.
                    Console.WriteLine(result.Replaced
                        ? $"Uploaded: {result.Name} ({result.ItemId}) - replaced existing file"
                        : $"Uploaded: {result.Name} ({result.ItemId})");
                    return 0;
                }
            }
            catch (ItemNotFoundException)
            {
                // Unlike ls and rm, this message names no path, because the missing side could be
                // the remote source or the remote destination.
                Console.Error.WriteLine("Path not found in Evmeto storage");
                return 1;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("cp failed", ex);
            }
        });

        return cmd;
    }

    private static Command BuildStorageRmCommand(IServiceProvider services)
    {
        // The path is used as given; no storage prefix is stripped for rm.
        var pathArg = new Argument<string>("path") { Description = "Remote path to delete" };
        var yesOption = new Option<bool>("--yes")
        {
            Description = "Skip confirmation prompt",
        };

        var cmd = new Command("rm", "Delete (soft-delete) a storage item");
        cmd.Add(pathArg);
        cmd.Add(yesOption);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var path = parseResult.GetValue(pathArg) ?? string.Empty;
            var skipConfirmation = parseResult.GetValue(yesOption);

            // The prompt appears only when --yes is absent and input comes from a terminal. With
            // redirected input, deletion proceeds without asking.
            if (!skipConfirmation && !Console.IsInputRedirected)
            {
                Console.Write($"Delete {path}? [y/N] ");
                // Only "y" in either case, ignoring surrounding spaces, confirms. "yes", an empty
                // line or end of input (null) cancels with exit code 0.
                var response = Console.ReadLine()?.Trim();
                if (!string.Equals(response, "y", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Cancelled.");
                    return 0;
                }
            }

            var ops = BuildStorageOps(services);
            try
            {
                var result = await ops.RmAsync(path, ct);
                if (!result.Success)
                {
                    Console.Error.WriteLine(result.Error);
                    return 1;
                }
                // Success is reported with the path as typed. The command describes the deletion
                // as a soft delete.
                Console.WriteLine("Deleted: " + path);
                return 0;
            }
            catch (ItemNotFoundException)
            {
                Console.Error.WriteLine("Path not found: " + path);
                return 1;
            }
            catch (Exception ex)
            {
                return CliErrorReporter.Report("rm failed", ex);
            }
        });

        return cmd;
    }

    /// <summary>
    /// ProcessTerminationTimeout lets System.CommandLine signal the action's cancellation token on
    /// a termination signal such as Ctrl+C and wait up to five seconds for the action to finish.
    /// For start, that covers the engine and host shutdown steps.
    /// </summary>
    internal static InvocationConfiguration InvocationConfig { get; } = new()
    {
        ProcessTerminationTimeout = TimeSpan.FromSeconds(5),
    };
}
