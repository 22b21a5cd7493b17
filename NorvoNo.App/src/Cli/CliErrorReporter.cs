/*
 * Turns an exception from a named CLI operation into stderr lines and a process exit code. Expired
 * sessions get a described message, a sign-in hint and code 2; every other exception prints its
 * message and returns 1.
 */
using NorvoNo.Api.Auth;
using NorvoNo.Core.Auth;

namespace NorvoNo.App.Cli;

/// <summary>
/// Maps API/automation errors to stderr + exit code for the ops CLI.
/// </summary>
public static class CliErrorReporter
{
    public const int ExitFailure = 1;
    public const int ExitSessionExpired = 2;

    public static int Report(string operation, Exception ex, TextWriter? stderr = null)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Tests can pass their own writer to capture the output.
        var writer = stderr ?? Console.Error;

        if (ex is SessionExpiredException)
        {
            writer.WriteLine($"{operation}: {BrowserLoginErrorMapper.Describe(ex)}");
            writer.WriteLine("Run 'NorvoNo login' to sign in with the browser again.");
            return ExitSessionExpired;
        }

        writer.WriteLine($"{operation}: {ex.Message}");
        return ExitFailure;
    }
}
