using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace PelvoDor.Core;

/// <summary>
/// An update we refuse to carry: there is no key to check it against, the download failed, the file that
/// came back was not the one the server described, or the server's description could not be read.
/// </summary>
public sealed class UpdateRefused(string reason) : Exception(reason);

/// <summary>
/// Looks for a newer build, downloads it, and refuses one that is not the file the server described.
///
/// <para>
/// A download is only accepted when its size and SHA-256 hash match what the server described and its
/// <see cref="AppRelease.EdSignature"/> checks out over every byte of the file against the public key this
/// build carries. The size and hash are compared first, so an interrupted or switched download is turned
/// away before the signature is looked at.
/// </para>
/// </summary>
public sealed class AppUpdates(AppHttp http, AppVersion appVersion, string publicKey, Uri? server = null, IAppLog? log = null, Version? system = null, string platform = "windows")
{
	public const string Windows = "windows";
	public const string Linux = "linux";

	private readonly Uri server = server ?? LanvovexAccount.DefaultServer;
	private readonly IAppLog log = log ?? NoLog.Instance;

	/// <summary>
	/// True when this build carries the key a release has to be signed with. A build without one cannot be
	/// offered an update at all: there is nothing to check a download against.
	/// </summary>
	public bool CanVerify => publicKey.Length > 0;

	/// <summary>
	/// The release the server offers on the chosen channel, or null when it has none or answered with an error.
	///
	/// <para>
	/// <paramref name="architecture"/> is what the machine running this build is.
	/// </para>
	/// </summary>
	public async Task<AppRelease?> LatestAsync(bool includesBetas, string architecture, CancellationToken cancellation = default)
	{
		var channel = includesBetas ? "beta" : "stable";
		using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"{server.AbsoluteUri.TrimEnd('/')}/v1/app/latest?platform={platform}&channel={channel}&arch={architecture}"));
		// False keeps the device identifier off the update check; only the build and distribution
		// are sent.
		appVersion.Tag(request, false);
		var reply = await http.SendAsync(request, TimeSpan.FromSeconds(30), cancellation).ConfigureAwait(false);
		// 404 means no release on this channel. It is not an error and is not logged.
		if (reply.Status == 404)
		{
			return null;
		}
		if (reply.Status != 200)
		{
			log.Write($"update: server answered {reply.Status}");
			return null;
		}
		// A 200 whose body cannot be decoded is treated as refused, not as "nothing new".
		return AppRelease.Decoded(reply.Body) ?? throw new UpdateRefused("The update information could not be read.");
	}

	public bool IsNewer(AppRelease release)
	{
		// NumberStyles.None accepts digits only. A current build like "dev" or " 412" never
		// parses, so nothing is ever offered as newer. Example: current "412", release 413 gives
		// true.
		return long.TryParse(appVersion.Build, NumberStyles.None, CultureInfo.InvariantCulture, out var current) && release.Build > current;
	}

	/// <summary>
	/// Whether the machine is a version the release will run on. The system version given to the constructor
	/// is used when there is one; otherwise the running system's version is read.
	/// </summary>
	public bool Runs(AppRelease release)
	{
		// A release with no minimum runs anywhere.
		return release.MinimumSystem is not { } needed || (system ?? Environment.OSVersion.Version) >= needed;
	}

	/// <summary>
	/// The installer itself, into <paramref name="folder"/>, named by <see cref="FileName(AppRelease)"/>. A file
	/// already there that is still genuine is kept; otherwise it is downloaded afresh.
	/// </summary>
	/// <remarks>
	/// Downloaded as <c>part</c> first and only moved into place once it checks out, so a transfer that broke
	/// off never leaves an installer behind.
	/// </remarks>
	public async Task<string> DownloadAsync(AppRelease release, string folder, CancellationToken cancellation = default)
	{
		if (!CanVerify)
		{
			throw new UpdateRefused("This build has no update key.");
		}
		Directory.CreateDirectory(folder);
		var destination = Path.Combine(folder, FileName(release));
		// An existing file is hashed and verified in full again, not trusted by name.
		if (File.Exists(destination) && IsGenuine(release, destination))
		{
			return destination;
		}
		var part = destination + ".part";
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl);
			var status = await http.DownloadAsync(request, part, TimeSpan.FromMinutes(30), cancellation).ConfigureAwait(false);
			if (status != 200)
			{
				throw new UpdateRefused($"The download answered {status}.");
			}
			if (!IsGenuine(release, part))
			{
				throw new UpdateRefused("The downloaded update did not pass its checks.");
			}
			// Overwrite replaces a file at the destination that failed IsGenuine above.
			File.Move(part, destination, overwrite: true);
			return destination;
		}
		finally
		{
			// This also runs after a successful move. File.Delete on a path that no longer exists
			// does not throw.
			File.Delete(part);
		}
	}

	/// <summary>
	/// What <paramref name="release"/> is called on this machine: <see cref="AppRelease.FileName"/> on Windows,
	/// a <c>.AppImage</c> name on Linux.
	/// </summary>
	public string FileName(AppRelease release)
	{
		return platform == Linux
			? $"PelvoDor-{release.Version}-{release.Build}.AppImage"
			: release.FileName;
	}

	/// <summary>
	/// True when <paramref name="path"/> is the file the server described: the right size, the right hash, and
	/// a signature that checks out against the key this build carries.
	/// </summary>
	public bool IsGenuine(AppRelease release, string path)
	{
		if (!CanVerify)
		{
			return false;
		}
		// The cheap size check first means a truncated or wrong file is never hashed.
		if (new FileInfo(path).Length != release.Length)
		{
			return false;
		}
		using (var stream = File.OpenRead(path))
		{
			var digest = Convert.ToHexStringLower(SHA256.HashData(stream));
			// Ignoring case lets a server that sends uppercase hex still match the lowercase
			// digest.
			if (!string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}
		// The signature is checked last, over the file on disk, after size and hash have already
		// matched.
		return Ed25519Signature.VerifyFile(publicKey, path, release.EdSignature);
	}
}
