using System.Globalization;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
/// One build of the application the release server says is current.
/// </summary>
/// <param name="Version">The dotted version number, e.g. 2.0.8.</param>
/// <param name="Build">The build number. Rises with every release, so "newer" needs no version comparing.</param>
/// <param name="DownloadUrl">Where the installer is fetched.</param>
/// <param name="NotesUrl">The release's page, when there is one.</param>
/// <param name="Length">The installer's size in bytes.</param>
/// <param name="Sha256">Hex SHA-256 of the installer.</param>
/// <param name="EdSignature">Base64 Ed25519 signature of the installer's bytes.</param>
/// <param name="Critical">True when the server marks this release as critical.</param>
/// <param name="MinimumSystem">The oldest system version this build runs on, or null when none was given.</param>
/// <param name="Architecture">"x64" or "arm64", or null when the server named neither.</param>
public sealed record AppRelease(
	string Version,
	long Build,
	Uri DownloadUrl,
	Uri? NotesUrl,
	long Length,
	string Sha256,
	string EdSignature,
	bool Critical,
	Version? MinimumSystem = null,
	string? Architecture = null)
{
	public const string X64 = "x64";
	public const string Arm64 = "arm64";

	/// <summary>
	/// Example: Version 2.0.8, Build 412 gives "PelvoDor-2.0.8-412-setup.exe".
	/// </summary>
	public string FileName => string.Create(CultureInfo.InvariantCulture, $"PelvoDor-{Version}-{Build}-setup.exe");

	/// <summary>
	/// The release the server described, decoded from its reply, or null for a reply that says nothing usable.
	/// </summary>
	public static AppRelease? Decoded(byte[] body)
	{
		var document = JsonRead.Object(body);
		if (document is null)
		{
			return null;
		}

		var version = JsonRead.Str(document.Value, "version");
		// The build must be present and at least 1. IsNewer compares builds only.
		if (version is null || !IsVersion(version) || JsonRead.Int(document.Value, "build") is not > 0)
		{
			return null;
		}

		var download = JsonRead.Str(document.Value, "download_url");
		if (download is null || !IsWebAddress(download, out var downloadUrl))
		{
			return null;
		}

		if (JsonRead.Int(document.Value, "length") is not > 0)
		{
			return null;
		}

		var sha256 = JsonRead.Str(document.Value, "sha256");
		// Only the length is checked here. Case does not matter, because IsGenuine compares
		// ignoring case.
		if (sha256 is not { Length: 64 })
		{
			return null;
		}

		var signature = JsonRead.Str(document.Value, "ed_signature");
		if (signature is not { Length: > 0 })
		{
			return null;
		}

		var notes = JsonRead.Str(document.Value, "notes_url");
		// Optional fields that are malformed become null rather than rejecting the release. Only
		// the required fields can fail decoding.
		var notesUrl = notes is not null && IsWebAddress(notes, out var notesWeb) ? notesWeb : null;
		var minimum = JsonRead.Str(document.Value, "min_os");
		var minimumSystem = minimum is not null && System.Version.TryParse(minimum, out var parsed) ? parsed : null;
		var arch = JsonRead.Str(document.Value, "arch");
		// Any other architecture string is treated as unnamed, so IsBuiltFor with "x64" or "arm64"
		// is then false.
		var architecture = arch is X64 or Arm64 ? arch : null;
		return new AppRelease(
			version,
			JsonRead.Int(document.Value, "build")!.Value,
			downloadUrl,
			notesUrl,
			JsonRead.Int(document.Value, "length")!.Value,
			sha256,
			signature,
			JsonRead.Flag(document.Value, "critical") is true,
			minimumSystem,
			architecture);
	}

	public bool IsBuiltFor(string architecture) => Architecture == architecture;

	private static bool IsVersion(string text)
	{
		// Digits and single dots only, starting and ending with a digit. "2.0.8" passes; "2..0",
		// ".2", "2.0." and "v2" fail.
		return text.Length is > 0 and <= 32
			&& char.IsAsciiDigit(text[0])
			&& char.IsAsciiDigit(text[^1])
			&& text.All(letter => char.IsAsciiDigit(letter) || letter == '.')
			&& !text.Contains("..", StringComparison.Ordinal);
	}

	private static bool IsWebAddress(string text, out Uri url)
	{
		// Only absolute http or https addresses. file:, ftp: and relative paths are rejected.
		return Uri.TryCreate(text, UriKind.Absolute, out url!) && url.Scheme is "https" or "http";
	}
}
