using System.Collections.Generic;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// The walkthrough's own-server entry for one purpose: the preset, the typed address and the key,
/// kept apart from the saved settings until the walkthrough applies them.
/// </summary>
public sealed class ServiceDraft : Observable
{
    private AIPreset preset = AIPreset.Local;
    private string server = "";
    private string apiKey = "";

    public ServiceDraft(AIPurpose purpose)
    {
        Purpose = purpose;
        Services = ServicePicker.Entries([purpose]);
    }

    public AIPurpose Purpose { get; }

    /// <summary>The presets the picker offers for the purpose.</summary>
    public IReadOnlyList<PopUpEntry> Services { get; }

    public AIPreset Preset => preset;

    public string PresetId
    {
        get => preset.Id;
        set
        {
            // Headers, unknown names and presets that can't serve the purpose are ignored.
            if (value is null || AIPreset.Named(value) is not { } chosen || !chosen.Serves(Purpose)) return;
            if (Set(ref preset, chosen)) Changed("");
        }
    }

    public string Server
    {
        get => server;
        set { if (Set(ref server, value ?? "")) Changed(""); }
    }

    public string ApiKey
    {
        get => apiKey;
        set { if (Set(ref apiKey, value ?? "")) Changed(""); }
    }

    public string TrimmedServer => server.Trim();
    public bool HasFixedServer => preset.Server is not null;
    public string AddressPrompt => preset.AddressPrompt(Purpose);
    public string KeyPrompt => preset.KeyPrompt;

    /// <summary>There is an address to reach, and a key where the cloud service needs one.</summary>
    public bool IsComplete =>
        (TrimmedServer.Length > 0 || preset.DefaultServer(Purpose).Length > 0)
        && (preset.Place != AIPresetPlace.Cloud || apiKey.Trim().Length > 0);

    /// <summary>Takes over what is saved, so running the walkthrough again starts from it.</summary>
    public void Fill(AIPreset? preset, string? server, string? apiKey)
    {
        this.preset = preset is not null && preset.Serves(Purpose) ? preset : AIPreset.Local;
        this.server = server ?? "";
        this.apiKey = apiKey ?? "";
        Changed("");
    }
}
