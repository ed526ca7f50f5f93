namespace PelvoDor.Core;

/// <summary>
/// Server addresses as the user types them: an API root such as "http://localhost:8000/v1", or a
/// bare host, which gets the endpoint's whole path.
/// </summary>
public static class ServerAddress
{
    static readonly string[] EndpointSuffixes =
        ["/audio/transcriptions", "/chat/completions", "/messages", "/models"];

    static readonly string[] LoopbackHosts = ["localhost", "127.0.0.1", "::1", "[::1]"];

    /// <summary>An absolute http or https address with a host, or null.</summary>
    static Uri? Parsed(string? server) =>
        Uri.TryCreate(server?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https" && uri.Host.Length > 0 ? uri : null;

    /// <summary>
    /// The address of <paramref name="path"/> (written from the host, "v1/models") on
    /// <paramref name="server"/>: a bare host takes the whole path, an API root takes it without
    /// its leading version. Null when the server is not an http or https address.
    /// </summary>
    public static Uri? Endpoint(string path, string? server)
    {
        if (Parsed(server) is not { } root) return null;
        var rootPath = root.AbsolutePath.TrimEnd('/');
        var tail = rootPath.Length == 0 || !path.StartsWith("v1/", StringComparison.Ordinal) ? path : path[3..];
        var builder = new UriBuilder(root) { Path = rootPath + "/" + tail, Query = "", Fragment = "" };
        return builder.Uri;
    }

    /// <summary>The API root an address stands for: an endpoint's address loses the endpoint, and no trailing "/".</summary>
    public static string ApiRoot(string address)
    {
        var trimmed = address.Trim().TrimEnd('/');
        if (Parsed(trimmed) is null) return address;
        foreach (var suffix in EndpointSuffixes)
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return trimmed[..^suffix.Length].TrimEnd('/');
        return trimmed;
    }

    /// <summary>The addresses a connection check probes after the model list: the host's /health, then the API root itself.</summary>
    public static IReadOnlyList<Uri> HealthChecks(string? server)
    {
        if (Parsed(server) is not { } root) return [];
        var origin = new UriBuilder(root) { Path = "", Query = "", Fragment = "" }.Uri;
        List<Uri> checks = [new Uri(origin, "health"), new UriBuilder(root) { Query = "", Fragment = "" }.Uri];
        return [.. checks.DistinctBy(uri => uri.AbsoluteUri)];
    }

    /// <summary>Whether an API key would cross the network unencrypted: a key, sent over http to a host other than this computer.</summary>
    public static bool SendsKeyInTheClear(IAIServiceSettings settings) =>
        !string.IsNullOrEmpty(settings.ApiKey) && Parsed(settings.Server) is { Scheme: "http" } uri
        && !LoopbackHosts.Contains(uri.Host.ToLowerInvariant());

    /// <summary>A model listing that asks for every model rather than the first page.</summary>
    public static Uri ListingAll(Uri list) =>
        new UriBuilder(list) { Query = (list.Query.Length > 1 ? list.Query[1..] + "&" : "") + "limit=1000" }.Uri;

    /// <summary>A link a server sent for the browser: only absolute http or https addresses.</summary>
    public static Uri? Web(string link) => Parsed(link);

    /// <summary>The address with any user name and password taken out; anything else is returned as given.</summary>
    public static string? WithoutCredentials(string? server)
    {
        if (Parsed(server) is not { } uri || uri.UserInfo.Length == 0) return server;
        var rebuilt = new UriBuilder(uri) { UserName = "", Password = "" }.Uri.AbsoluteUri;
        // UriBuilder adds a "/" to a bare host; an address typed without one keeps its form.
        return server!.Trim().EndsWith('/') || uri.AbsolutePath != "/" ? rebuilt : rebuilt.TrimEnd('/');
    }
}
