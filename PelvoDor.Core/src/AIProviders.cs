/*
 * Maps provider values to stored strings, classifies refusal statuses, and holds the two
 * per-purpose service settings. Both settings records switch preset the same way through Using,
 * which fills in the preset's defaults and may copy the API key from the other settings object.
 * The extension methods resolve settings back to a preset, and fall back to address matching when
 * the stored id is unknown or cannot serve the purpose.
 */
using System.Text.Json;

namespace PelvoDor.Core;

public static class AIProviderExtensions
{
	public static string RawValue(this AIProvider provider)
	{
		// Every provider other than Lanvovex is stored as custom. FromRawValue turns null or an
		// unknown string into null rather than a default.
		return provider switch
		{
			AIProvider.Lanvovex => "lanvovex",
			_ => "custom",
		};
	}

	public static AIProvider? FromRawValue(string? rawValue)
	{
		return rawValue switch
		{
			"lanvovex" => AIProvider.Lanvovex,
			"custom" => AIProvider.Custom,
			_ => null,
		};
	}

	public static bool ExplainsRefusal(int status)
	{
		return status is 401 or 402 or 403 or 426 or 429;
	}

	/// <summary>
	/// True only for Lanvovex when the status is 402 and the error's "code" is "trial_ended". A null
	/// error never counts.
	/// </summary>
	public static bool EndsTrial(this AIProvider provider, int status, JsonElement? error)
	{
		return provider == AIProvider.Lanvovex &&
			status == 402 &&
			(error is { } element ? JsonRead.Str(element, "code") : null) == "trial_ended";
	}
}

public sealed record TranscriptionSettings : IAIServiceSettings
{
	public const string DefaultServer = "http://localhost:8000/v1";

	public AIProvider Provider { get; init; }
	public string Preset { get; init; } = AIPreset.Local.Id;
	public string? Server { get; init; } = DefaultServer;
	public string? ApiKey { get; init; } = "";
	public string? Model { get; init; } = "whisper-1";
	public string? Language { get; init; } = "";

	public TranscriptionSettings Using(AIPreset preset, IAIServiceSettings keyFrom)
	{
		// Preset is set first so that SharesService compares the new id. Example: switching to
		// openai while keyFrom also uses openai copies its key, but switching to local never does,
		// since local has no built-in server. Provider is left unchanged, and a preset with no
		// suggested model yields an empty model.
		var value = this with { Preset = preset.Id };
		return value with
		{
			Server = preset.DefaultServer(AIPurpose.Transcription),
			ApiKey = value.SharesService(keyFrom) ? keyFrom.ApiKey : "",
			Model = preset.SuggestedModel(AIPurpose.Transcription) ?? ""
		};
	}
}

public sealed record SummarySettings : IAIServiceSettings
{
	public const string DefaultServer = "http://localhost:9000/v1";

	public AIProvider Provider { get; init; }
	public string Preset { get; init; } = AIPreset.Local.Id;
	public string? Server { get; init; } = DefaultServer;
	public string? ApiKey { get; init; } = "";
	public string? Model { get; init; } = "qwen";

	public SummarySettings Using(AIPreset preset, IAIServiceSettings keyFrom)
	{
		var value = this with { Preset = preset.Id };
		return value with
		{
			Server = preset.DefaultServer(AIPurpose.Summary),
			ApiKey = value.SharesService(keyFrom) ? keyFrom.ApiKey : "",
			Model = preset.SuggestedModel(AIPurpose.Summary) ?? ""
		};
	}
}

public interface IAIServiceSettings
{
	AIProvider Provider { get; }
	string? Preset { get; }
	string? Server { get; }
	string? ApiKey { get; }
	string? Model { get; }
}

public static class AIServiceSettingsExtensions
{
	public static AIPreset? ServicePreset(this IAIServiceSettings settings, AIPurpose purpose)
	{
		// A stored id wins only when that preset serves the purpose. An unknown id, or a
		// non-transcribing preset asked for Transcription, falls back to matching the stored
		// server.
		var selected = AIPreset.Named(settings.Preset);
		return selected != null && selected.Serves(purpose)
			? selected
			: AIPreset.Matching(settings.Server, purpose);
	}

	/// <summary>
	/// Lanvovex is always spoken to as OpenAI-compatible. The '!' holds because ServicePreset falls
	/// back to Matching, which never returns null.
	/// </summary>
	public static AIPresetAPI Api(this IAIServiceSettings settings, AIPurpose purpose)
	{
		return settings.Provider == AIProvider.Lanvovex
			? AIPresetAPI.OpenAICompatible
			: settings.ServicePreset(purpose)!.Api;
	}

	public static bool SharesService(this IAIServiceSettings settings, IAIServiceSettings other)
	{
		// A key is shared only between settings that name the same preset with a built-in server,
		// so Local, Other and unknown ids never share one.
		return settings.Preset == other.Preset &&
			AIPreset.Named(settings.Preset) is { Server: not null };
	}

	public static bool IsSameService(this IAIServiceSettings settings, IAIServiceSettings other)
	{
		// Model is not compared, so settings that differ only in model count as the same service.
		return settings.Provider == other.Provider &&
			settings.Preset == other.Preset &&
			settings.Server == other.Server &&
			settings.ApiKey == other.ApiKey;
	}
}
