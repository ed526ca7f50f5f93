/*
 * Carries an HTTP reply's status, raw body bytes and headers, with a header lookup that returns
 * null when the name is absent.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace PelvoDor.Core;

public sealed record HttpReply(int Status, byte[] Body, IReadOnlyDictionary<string, string> Headers)
{
	public string? Header(string name)
	{
		return Headers.GetValueOrDefault(name);
	}
}
