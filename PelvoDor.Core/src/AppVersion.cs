using System.Net.Http.Headers;
using System.Text;

namespace PelvoDor.Core;

/// <summary>
/// The version and machine facts this build reports. Outbound requests are tagged through
/// <see cref="Tag"/>, so the server can tell which build is asking.
/// </summary>
public sealed class AppVersion
{
	private readonly Lazy<string?> deviceID;

	public AppVersion(IAppInfo app, IHardwareIdentity hardware)
	{
		Version = app.Version;
		Build = app.Build;
		Distribution = app.Distribution;
		// The hardware is read at most once, on first use of DeviceID, and not at construction.
		deviceID = new Lazy<string?>(() =>
		{
			var hardwareId = hardware.HardwareId;
			// An empty or missing hardware id gives no device identifier, and Tag then sends no
			// X-Device-ID.
			return hardwareId is { Length: > 0 } ? DeviceIdentifier(hardwareId) : null;
		});
	}

	public string Version { get; }
	public string Build { get; }
	public string Distribution { get; }

	/// <summary>
	/// The reply came back with the server asking for a newer build. Whoever wired this up is expected to put
	/// offering one in front of the user.
	/// </summary>
	public event Action? UpdateRequired;

	/// <summary>
	/// The identifier sent for this device, or null when this machine could not be given one
	/// (see <see cref="IHardwareIdentity.HardwareId"/>). Worked out on first use and kept.
	/// </summary>
	public string? DeviceID => deviceID.Value;

	/// <summary>
	/// What the platform's machine identifier becomes: a SHA-256 hash of it, so nothing on the wire is
	/// reversible. The machine identifier itself is never sent.
	/// </summary>
	public static string DeviceIdentifier(string hardwareId)
	{
		// The fixed prefix ties the hash to this use. The same hardware id hashed elsewhere
		// without it gives a different value.
		return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("pelvodor-device:" + hardwareId)));
	}

	public void Tag(HttpRequestMessage request, bool withDevice = true)
	{
		RequestAuthorization.SetHeader(request, "X-App-Build", Build);
		RequestAuthorization.SetHeader(request, "X-App-Distribution", Distribution);
		// DeviceID is read only when asked for, so requests tagged without a device never trigger
		// the hardware lookup.
		if (withDevice && DeviceID is { } id)
		{
			RequestAuthorization.SetHeader(request, "X-Device-ID", id);
		}
	}

	/// <summary>
	/// Noticed with every answer: a 426 means the server wants a newer build, and this is how that reaches
	/// whatever is watching the connection.
	/// </summary>
	public void NoteRefusal(int status)
	{
		// 426 is HTTP's Upgrade Required. Every other status is ignored here.
		if (status == 426)
		{
			// Handlers run synchronously on the thread that noted the status.
			UpdateRequired?.Invoke();
		}
	}
}
