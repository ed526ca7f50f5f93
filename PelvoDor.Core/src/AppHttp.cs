/*
 * Sends requests through one shared HttpClient, giving each call its own timeout. SendAsync reads
 * the whole reply into memory as a status, body bytes and a case-insensitive header map.
 * DownloadAsync streams only a 200 reply's body into a file. It returns any other status without
 * writing anything. In both, a timeout or I/O failure comes out as HttpRequestException, while
 * cancellation by the caller passes through unchanged.
 */
using System.Net;
using System.Net.Http.Headers;

namespace PelvoDor.Core;

public sealed class AppHttp : IDisposable
{
	private readonly HttpClient client;

	public AppHttp(HttpMessageHandler? handler = null, string? userAgent = null)
	{
		if (handler is null)
		{
			var socketsHandler = new SocketsHttpHandler();
			// Redirects are not followed, so a 3xx status reaches the caller as is.
			socketsHandler.AllowAutoRedirect = false;
			socketsHandler.AutomaticDecompression = DecompressionMethods.All;
			socketsHandler.PooledConnectionLifetime = TimeSpan.FromMinutes(5);
			handler = socketsHandler;
		}

		client = new HttpClient(handler);
		// The client's own timeout is off because each call sets its limit through a linked token
		// instead.
		client.Timeout = Timeout.InfiniteTimeSpan;
		if (!string.IsNullOrEmpty(userAgent))
		{
			client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
		}
	}

	public async Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellation = default)
	{
		using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		limit.CancelAfter(timeout);
		try
		{
			using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false);
			var body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var line in response.Headers.Concat(response.Content.Headers))
			{
				// A name present in both header sets keeps the content header's value, and several
				// values are joined with ", ".
				headers[line.Key] = string.Join(", ", line.Value);
			}
			return new HttpReply((int)response.StatusCode, body, headers);
		}
		catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
		{
			// This runs only when the caller did not cancel, meaning the timer fired.
			throw new HttpRequestException(L.T("The request timed out."), new TimeoutException());
		}
		catch (IOException error)
		{
			throw new HttpRequestException(error.Message, error);
		}
	}

	public async Task<int> DownloadAsync(HttpRequestMessage request, string path, TimeSpan timeout, CancellationToken cancellation = default)
	{
		using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		limit.CancelAfter(timeout);
		try
		{
			using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
			if (response.StatusCode != HttpStatusCode.OK)
			{
				// The file is not created on this path, so anything already at the path stays as
				// it was.
				return (int)response.StatusCode;
			}
			// FileMode.Create truncates any existing file before the body is copied in.
			await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			await response.Content.CopyToAsync(file, limit.Token).ConfigureAwait(false);
			return (int)HttpStatusCode.OK;
		}
		catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
		{
			throw new HttpRequestException(L.T("The request timed out."), new TimeoutException());
		}
		catch (IOException error)
		{
			throw new HttpRequestException(error.Message, error);
		}
	}

	public void Dispose() => client.Dispose();
}
