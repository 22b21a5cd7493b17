namespace NorvoNo.Core.Configuration;

public static class OAuth2Constants
{
    /// <summary>The loopback ports registered as redirect URIs with the server, tried in this order.</summary>
    public static readonly IReadOnlyList<int> LoopbackCandidatePorts = [7631, 7632, 7633, 7634, 7635, 7636, 7637, 7638];
}
