/*
 * Holds a fixed catalogue of AI server presets and the rules for choosing one. A preset records
 * where it runs, its built-in address, whether it transcribes, the API it speaks and suggested
 * models. Callers look a preset up by id, filter the catalogue for a place, or recover one from a
 * stored server address. Lookups return the first match, so the order of All matters.
 */
namespace PelvoDor.Core;

public sealed record AIPreset(
	string Id,
	string Name,
	AIPresetPlace Place,
	string? Server,
	bool Transcribes,
	AIPresetAPI Api = AIPresetAPI.OpenAICompatible,
	string? TranscriptionModel = null,
	string? SummaryModel = null)
{
	/// <summary>
	/// Local and Other have no server of their own. DefaultServer and Matching treat them as
	/// fallbacks: Local for loopback hosts, Other for every other host.
	/// </summary>
	public static AIPreset Local { get; } = new(
		Id: "local",
		Name: L.T("Local server"),
		Place: AIPresetPlace.ThisComputer,
		Server: null,
		Transcribes: true,
		TranscriptionModel: "whisper-1");

	public static AIPreset Other { get; } = new(
		Id: "other",
		Name: L.T("Other server"),
		Place: AIPresetPlace.Anywhere,
		Server: null,
		Transcribes: true,
		TranscriptionModel: "whisper-1");

	/// <summary>
	/// Named and Matching return the earliest hit, so an id or address listed twice resolves to its
	/// first entry.
	/// </summary>
	public static IReadOnlyList<AIPreset> All { get; } =
	[
		Local,
		new AIPreset(
			"ollama", "Ollama", AIPresetPlace.ThisComputer,
			"http://localhost:11434/v1",
			Transcribes: false),
		new AIPreset(
			"lmstudio", "LM Studio", AIPresetPlace.ThisComputer,
			"http://localhost:1234/v1",
			Transcribes: false),
		new AIPreset(
			"openai", "OpenAI", AIPresetPlace.Cloud,
			"https://api.openai.com/v1",
			Transcribes: true,
			TranscriptionModel: "whisper-1",
			SummaryModel: "gpt-6-luna"),
		new AIPreset(
			"anthropic", "Anthropic", AIPresetPlace.Cloud,
			"https://api.anthropic.com/v1",
			Transcribes: false,
			Api: AIPresetAPI.Anthropic,
			SummaryModel: "claude-haiku-5-5"),
		new AIPreset(
			"gemini", "Google Gemini", AIPresetPlace.Cloud,
			"https://generativelanguage.googleapis.com/v1beta/openai",
			Transcribes: false,
			SummaryModel: "gemini-flash-latest"),
		new AIPreset(
			"mistral", "Mistral", AIPresetPlace.Cloud,
			"https://api.mistral.ai/v1",
			Transcribes: true,
			TranscriptionModel: "voxtral-mini-latest",
			SummaryModel: "mistral-small-latest"),
		new AIPreset(
			"groq", "Groq", AIPresetPlace.Cloud,
			"https://api.groq.com/openai/v1",
			Transcribes: true,
			TranscriptionModel: "whisper-large-v3-turbo"),
		new AIPreset(
			"together", "Together AI", AIPresetPlace.Cloud,
			"https://api.together.xyz/v1",
			Transcribes: true,
			TranscriptionModel: "openai/whisper-large-v3"),
		new AIPreset(
			"deepseek", "DeepSeek", AIPresetPlace.Cloud,
			"https://api.deepseek.com/v1",
			Transcribes: false,
			SummaryModel: "deepseek-chat"),
		new AIPreset(
			"xai", "xAI", AIPresetPlace.Cloud,
			"https://api.x.ai/v1",
			Transcribes: false),
		new AIPreset(
			"openrouter", "OpenRouter", AIPresetPlace.Cloud,
			"https://openrouter.ai/api/v1",
			Transcribes: false),
		Other
	];

	public static AIPreset? Named(string id)
	{
		return All.FirstOrDefault(preset => preset.Id == id);
	}

	public static IReadOnlyList<AIPreset> Choices(
		IEnumerable<AIPurpose> purposes,
		AIPresetPlace place)
	{
		// A preset must serve every requested purpose, so an empty purpose list keeps all presets
		// at that place. Other is offered only for Anywhere.
		return All.Where(preset =>
			preset.Place == place && purposes.All(preset.Serves)).ToList().AsReadOnly();
	}

	static readonly string[] LocalHosts = ["localhost", "127.0.0.1", "::1"];

	public static AIPreset Matching(string? server, AIPurpose purpose)
	{
		// Both sides go through the same Endpoint call before their AbsoluteUri strings are
		// compared, and presets without a server never match. Example: a local address on port
		// 11434 with Summary finds the ollama entry. With Transcription that entry does not serve,
		// so the host check below picks Local.
		var address = ServerAddress.Endpoint("v1/models", server);
		if (address != null)
		{
			var known = All.FirstOrDefault(preset =>
				preset.Serves(purpose) &&
				preset.Server is { } presetServer &&
				ServerAddress.Endpoint("v1/models", presetServer)
					?.AbsoluteUri == address.AbsoluteUri);
			if (known != null) return known;
		}

		// When Endpoint yields no address, the host counts as localhost, so the result is Local
		// rather than Other.
		var host = address?.DnsSafeHost.ToLowerInvariant() ?? "localhost";
		return LocalHosts.Contains(host) ? Local : Other;
	}

	public bool Serves(AIPurpose purpose)
	{
		// Every preset is taken to serve summaries, so only transcription depends on Transcribes.
		return purpose == AIPurpose.Summary || Transcribes;
	}

	public string? SuggestedModel(AIPurpose purpose)
	{
		return purpose switch
		{
			AIPurpose.Transcription => TranscriptionModel,
			_ => SummaryModel,
		};
	}

	public string DefaultServer(AIPurpose purpose)
	{
		if (Server != null) return Server;
		// A serverless preset other than Local gets an empty address that the user must fill in.
		// Local falls back to the per-purpose default address in the settings records.
		if (this != Local) return "";
		return purpose switch
		{
			AIPurpose.Transcription => TranscriptionSettings.DefaultServer,
			_ => SummarySettings.DefaultServer,
		};
	}

	public string AddressPrompt(AIPurpose purpose)
	{
		return this == Local ? DefaultServer(purpose) : "https://api.example.com/v1";
	}

	public string KeyPrompt => Place == AIPresetPlace.Cloud
		? L.T("Required")
		: L.T("Optional");
}
