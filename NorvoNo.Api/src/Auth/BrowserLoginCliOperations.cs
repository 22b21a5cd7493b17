using NorvoNo.Core.Onboarding;

namespace NorvoNo.Api.Auth;

/// <summary>
/// The browser-login use case driven from the CLI: signs in through the browser via
/// <see cref="IOnboardingService"/>, then reports the outcome.
///
/// Pure orchestration with injected streams (no Console, no Environment): <see cref="LoginAsync"/>
/// returns a process exit code and prints its own outcome (stdout=confirmation, stderr=error).
/// </summary>
public sealed class BrowserLoginCliOperations
{
    /// <summary>Successful login.</summary>
    public const int ExitSuccess = 0;

    /// <summary>Failed login.</summary>
    public const int ExitFailure = 1;

    /// <summary>Session expired.</summary>
    public const int ExitSessionExpired = 2;

    /// <summary>The user cancelled the flow (Ctrl+C).</summary>
    public const int ExitCancelled = 130;

    private readonly IOnboardingService _onboarding;
    private readonly TextWriter _stdout;
    private readonly TextWriter _stderr;

    /// <summary>Creates the operations over the onboarding service.</summary>
    public BrowserLoginCliOperations(IOnboardingService onboarding, TextWriter stdout, TextWriter stderr)
    {
        ArgumentNullException.ThrowIfNull(onboarding);
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);
        _onboarding = onboarding;
        _stdout = stdout;
        _stderr = stderr;
    }

    /// <summary>
    /// Runs the browser sign-in. Prints the authorize link and a waiting message, then on success
    /// confirms login and lists the teams; on cancellation/failure reports the cause. Exit code only.
    /// </summary>
    /// <param name="ct">Cancellation (Ctrl+C).</param>
    public async Task<int> LoginAsync(CancellationToken ct = default)
    {
        // Printed before the onboarding call so the user sees feedback even if opening the browser
        // or starting the listener fails straight away.
        _stdout.WriteLine("Opening your browser to sign in to Evmeto...");
        try
        {
            var teams = await _onboarding.LoginWithBrowserAsync(
                    url =>
                    {
                        // Runs when the service hands over the authorize URL. The link is printed
                        // in full so sign-in can still be finished by hand when the browser launch
                        // is silent or goes to another machine.
                        _stdout.WriteLine("If the browser did not open, open this link: " + url.AbsoluteUri);
                        _stdout.WriteLine("Waiting for authorization in the browser (Ctrl+C to cancel)...");
                    },
                    ct)
                .ConfigureAwait(false);

            PrintSuccess(teams);
            return ExitSuccess;
        }
        catch (OperationCanceledException)
        {
            // Must stay ahead of the general Exception catch, since cancellation would otherwise
            // be reported as a failure with exit code 1. The code 130 follows the shell convention
            // for a process stopped by Ctrl+C (128 + SIGINT).
            _stderr.WriteLine("Login cancelled.");
            return ExitCancelled;
        }
        catch (Core.Auth.SessionExpiredException expired)
        {
            // Caught before the general Exception so an expired session gets its own exit code
            // (2), letting scripts tell it apart from other failures. The message still comes from
            // the shared mapper.
            _stderr.WriteLine("Login failed: " + BrowserLoginErrorMapper.Describe(expired));
            return ExitSessionExpired;
        }
        catch (Exception exception)
        {
            // Only the mapped, token-free message reaches stderr; the exception's own text is
            // never printed here.
            _stderr.WriteLine("Login failed: " + BrowserLoginErrorMapper.Describe(exception));
            return ExitFailure;
        }
    }

    private void PrintSuccess(IReadOnlyList<Core.Models.Team> teams)
    {
        _stdout.WriteLine($"Login successful. {teams.Count} team(s) available:");
        foreach (var team in teams)
        {
            // Pads the id to 16 columns so names line up when ids are shorter; a longer id simply
            // pushes its name to the right.
            _stdout.WriteLine($"  {team.Id,-16} {team.Name}{(team.IsPersonal ? " (personal)" : "")}");
        }
    }
}
