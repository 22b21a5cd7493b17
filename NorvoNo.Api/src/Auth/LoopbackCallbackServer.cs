using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorvoNo.Api;

/// <summary>
/// Starts the sign-in listener on 127.0.0.1, on the first free port of
/// <see cref="OAuth2Constants.LoopbackCandidatePorts"/>.
/// </summary>
public sealed class LoopbackCallbackServerFactory : ILoopbackCallbackServerFactory
{
    private readonly ILogger<LoopbackCallbackServerFactory> _logger;

    public LoopbackCallbackServerFactory(ILogger<LoopbackCallbackServerFactory>? logger = null)
    {
        // Without a logger the factory logs nothing rather than failing.
        _logger = logger ?? NullLogger<LoopbackCallbackServerFactory>.Instance;
    }

    public ILoopbackCallbackServer Start(int maxAttempts)
    {
        // Take caps the tries at maxAttempts. With zero or a negative count no port is tried and
        // the exception below is thrown.
        foreach (var port in OAuth2Constants.LoopbackCandidatePorts.Take(maxAttempts))
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                // A SocketException here, such as a port already in use, moves on to the next
                // candidate.
                listener.Start();
            }
            catch (SocketException ex)
            {
                // The listener that failed to start is disposed so it keeps no socket open.
                listener.Dispose();
                _logger.LogInformation("Sign-in listener port {Port} is not available ({Error}); trying the next one", port, ex.SocketErrorCode);
                continue;
            }

            _logger.LogInformation("Sign-in listener bound to 127.0.0.1:{Port}", port);
            // The started listener now belongs to the returned server, which disposes it in
            // Dispose.
            return new LoopbackCallbackServer(listener, port, _logger);
        }

        throw new LoopbackListenerUnavailableException(
            $"None of the first {maxAttempts} sign-in listener ports on 127.0.0.1 is free.");
    }
}

/// <summary>
/// A one-shot HTTP listener for the browser's redirect back from the authorization server.
/// </summary>
internal sealed class LoopbackCallbackServer : ILoopbackCallbackServer
{
    private const string CallbackPath = "/callback";
    /// <summary>
    /// Upper bound of 16384 bytes on the request line plus headers. A longer head is refused with
    /// 400.
    /// </summary>
    private const int MaxRequestBytes = 16 * 1024;
    /// <summary>
    /// Each connection gets 10 seconds to send its head, apart from the overall wait timeout.
    /// </summary>
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(10);

    private readonly TcpListener _listener;
    private readonly ILogger _logger;

    public LoopbackCallbackServer(TcpListener listener, int port, ILogger logger)
    {
        _listener = listener;
        _logger = logger;
        Port = port;
        // Uses the IPv4 literal the listener is bound to, with /callback as the only path Parse
        // accepts.
        RedirectUri = $"http://127.0.0.1:{port}{CallbackPath}";
    }

    public string RedirectUri { get; }

    public int Port { get; }

    public async Task<AuthorizationCallback> WaitForCallbackAsync(string expectedState, TimeSpan timeout, CancellationToken ct = default)
    {
        // Linked, so either the caller's token or the timeout stops the accept loop and the
        // connection handlers.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        // Continuations run asynchronously, so a handler calling TrySetResult does not run the
        // waiting code inline on its own thread.
        var result = new TaskCompletionSource<AuthorizationCallback>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Loops until some handler completes the shared result.
            while (!result.Task.IsCompleted)
            {
                var accept = _listener.AcceptTcpClientAsync(wait.Token).AsTask();
                // Races the next accept against the result. If a handler completes the result
                // while no new connection has come, the loop ends without awaiting the accept.
                if (await Task.WhenAny(accept, result.Task).ConfigureAwait(false) == result.Task)
                {
                    // The connection that may still arrive on the pending accept is dropped with the listener.
                    break;
                }

                // Each connection is served on its own, so a browser's idle pre-connection cannot hold up the redirect.
                _ = HandleAsync(await accept.ConfigureAwait(false), expectedState, result, wait.Token);
            }

            // Reached only once a handler has set the result, so this await does not block.
            return await result.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !result.Task.IsCompleted)
        {
            // With the caller's token not cancelled and no callback set, the cancellation can only
            // have come from the timeout. It is therefore reported as TimeoutException, while
            // cancellation by the caller propagates as it is.
            throw new TimeoutException($"No sign-in redirect arrived within {timeout}.");
        }
        finally
        {
            // Ends the pending accept and any connection still being read.
            wait.Cancel();
        }
    }

    /// <summary>
    /// Serves one connection: reads its head within RequestReadTimeout, answers it, and completes
    /// the result only for a valid callback while the result is still open. I/O, socket,
    /// cancellation and disposal exceptions are logged at debug level and swallowed, because the
    /// caller discards this task.
    /// </summary>
    private async Task HandleAsync(TcpClient client, string expectedState, TaskCompletionSource<AuthorizationCallback> result, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                read.CancelAfter(RequestReadTimeout);
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream, read.Token).ConfigureAwait(false);
                // A head that was cut off or too large gives null without being parsed.
                var callback = head is null ? null : Parse(head, expectedState);
                // A valid redirect that comes after another one already completed the wait is also
                // answered with 400.
                if (callback is null || result.Task.IsCompleted)
                {
                    // Nothing of the request is echoed back.
                    await WriteAsync(stream, "400 Bad Request", "text/plain", "Bad request.", ct).ConfigureAwait(false);
                    return;
                }

                // An error callback still gets 200 and completes the wait, so the service can
                // report the denial.
                var page = callback.Error is null
                    ? "Sign-in is complete. You can close this tab and return to NorvoNo."
                    : "Sign-in was not completed. You can close this tab and return to NorvoNo.";
                await WriteAsync(stream, "200 OK", "text/html; charset=utf-8",
                    "<!DOCTYPE html><html><head><title>NorvoNo</title></head><body><p>" + page + "</p></body></html>", ct).ConfigureAwait(false);
                // Set after the page is written. If two valid redirects race, only the first
                // TrySetResult takes effect.
                result.TrySetResult(callback);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                _logger.LogDebug("A sign-in listener connection ended early: {Error}", ex.GetType().Name);
            }
        }
    }

    /// <summary>The request line and headers, or null when the request is cut off or too large.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        // One buffer of MaxRequestBytes per connection. The head must fit in it entirely.
        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            // Reads into the still-free part of the buffer, after the bytes already received.
            var n = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // The peer closed the connection before sending the blank line that ends the head.
                return null;
            }

            length += n;
            // Decodes everything read so far on each pass, so a terminator split across two reads
            // is still found. Non-ASCII bytes decode to '?'.
            var text = Encoding.ASCII.GetString(buffer, 0, length);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                // The result excludes the blank line and anything after it. A request body is not
                // read.
                return text[..end];
            }
        }

        // The buffer filled up without a terminator, so the head counts as too large.
        return null;
    }

    /// <summary>The callback a request carries, or null when it is not a valid redirect for this attempt.</summary>
    private static AuthorizationCallback? Parse(string head, string expectedState)
    {
        // "GET /callback?code=a&state=b HTTP/1.1" splits into exactly three parts. Anything else,
        // or a method other than GET, is rejected.
        var requestLine = head.Split("\r\n", 2)[0].Split(' ');
        if (requestLine.Length != 3 || requestLine[0] != "GET")
        {
            return null;
        }

        var target = requestLine[1];
        var queryStart = target.IndexOf('?');
        // Only the path before '?' is compared, so "/callback/" or "/Callback" is rejected.
        var path = queryStart < 0 ? target : target[..queryStart];
        if (path != CallbackPath)
        {
            return null;
        }

        // ParseQueryString decodes percent-escapes and '+'. A target with no '?' parses as an
        // empty collection.
        var query = HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : target[(queryStart + 1)..]);
        var state = query["state"];
        // A missing or different state marks the request as not belonging to this attempt, and the
        // wait goes on.
        if (state is null || !string.Equals(state, expectedState, StringComparison.Ordinal))
        {
            return null;
        }

        var error = query["error"];
        var code = query["code"];
        // A non-empty error wins even when a code is present as well.
        if (!string.IsNullOrEmpty(error))
        {
            return new AuthorizationCallback(null, state, error);
        }

        // A redirect with neither an error nor a code is rejected with null.
        return string.IsNullOrEmpty(code) ? null : new AuthorizationCallback(code, state, null);
    }

    private static async Task WriteAsync(NetworkStream stream, string status, string contentType, string body, CancellationToken ct)
    {
        // Content-Length counts the UTF-8 bytes of the body, not its characters.
        var content = Encoding.UTF8.GetBytes(body);
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {content.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        // Header, then body, then a flush, before HandleAsync disposes the client.
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(content, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the listener. The sign-in service disposes the server once its wait is over.
    /// </summary>
    public void Dispose() => _listener.Dispose();
}
