using System.Net.Http;

namespace PelvoDor.Core;

/// <summary>
/// Tags the app's requests with its usage statistics, unless the user has opted out of sharing them.
/// </summary>
sealed public class UsageStatistics
{
    ISettingsStore settings;
    AppVersion appVersion;
    IMachineDescription machine;
    AppLanguageSettings language;

    // The key the opt-out sits under in the settings.
    public const string SharingKey = "shareUsageStatistics";

    public UsageStatistics(
        ISettingsStore settings,
        AppVersion appVersion,
        IMachineDescription machine,
        AppLanguageSettings language)
    {
        this.settings = settings;
        this.appVersion = appVersion;
        this.machine = machine;
        this.language = language;
    }

    // The setting absent means sharing.
    public bool IsShared => settings.GetOptionalBool(SharingKey) ?? true;

    public void Tag(HttpRequestMessage request, bool launch)
    {
        // The version tag goes on every request, shared or not, and is handed the user's choice.
        appVersion.Tag(request, IsShared);
        if (!IsShared)
            return;
        // The launch header marks only the requests a caller flags as part of a launch.
        if (launch)
            RequestAuthorization.SetHeader(request, "X-App-Launch", "1");
        // Each machine detail is sent only when known; a null one leaves its header off rather
        // than sending it empty.
        if (machine.MachineModel is { } model) RequestAuthorization.SetHeader(request, "X-App-Model", model);
        if (machine.ProcessorName is { } processor) RequestAuthorization.SetHeader(request, "X-App-Chip", processor);
        if (machine.OperatingSystem is { } os) RequestAuthorization.SetHeader(request, "X-App-OS", os);
        if (language.SystemLanguageCode is { } system) RequestAuthorization.SetHeader(request, "X-App-Language", system);
        // The interface language is always sent while sharing is on.
        RequestAuthorization.SetHeader(request, "X-App-UI-Language", language.InUse);

        // Absent reports as the default.
        var ai = AIServiceExtensions.FromRawValue(settings.GetString("aiService")) ?? default(AIService);
        RequestAuthorization.SetHeader(request, "X-AI-Service", ai.RawValue());
        // Preset headers are sent only for the Own service; for any other service the tagging ends
        // at the service name.
        if (ai != AIService.Own)
            return;
        if (KnownPreset(settings.GetString("transcriptionPreset")) is { } t)
            RequestAuthorization.SetHeader(request, "X-AI-Transcription", t);
        if (KnownPreset(settings.GetString("summaryPreset")) is { } s)
            RequestAuthorization.SetHeader(request, "X-AI-Summary", s);
    }

    // An identifier this version does not know sends nothing.
    static string? KnownPreset(string? id)
        => AIPreset.Named(id)?.Id;
}
