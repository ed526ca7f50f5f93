namespace PelvoDor.Capture;

/// <summary>Finds a call under way: a calling app, or a process it started, recording from a microphone.</summary>
public static class CallDetector
{
    /// <summary>
    /// The apps whose use of the microphone is taken for a call, by executable, with the label the
    /// library files their calls under. A browser on the microphone is taken for Google Meet.
    /// </summary>
    private static readonly Dictionary<string, string> CallApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PhoneExperienceHost.exe"] = "Phone",
        ["WhatsApp.exe"] = "WhatsApp",
        ["WhatsApp.Root.exe"] = "WhatsApp",
        ["Viber.exe"] = "Viber",
        ["Telegram.exe"] = "Telegram",
        ["Signal.exe"] = "Signal",
        ["Zoom.exe"] = "Zoom",
        ["ms-teams.exe"] = "Teams",
        ["Teams.exe"] = "Teams",
        ["slack.exe"] = "Slack",
        ["chrome.exe"] = "Meet",
        ["msedge.exe"] = "Meet",
        ["firefox.exe"] = "Meet",
    };

    /// <summary>
    /// The call under way, with the calling app's root process as its source, or null when no
    /// calling app is recording.
    /// </summary>
    public static DetectedCall? CurrentCall()
    {
        var recording = MicrophoneUse.ProcessesRecording();

        if (recording.Count == 0)
        {
            return null;
        }

        var processes = ProcessTable.Snapshot();

        foreach (var processId in recording.Order())
        {
            DetectedCall? call = null;

            // The nearest calling app among the process and its parents, then up to the first
            // process of that app, whose tree holds all of its sound.
            foreach (var ancestor in processes.SelfAndAncestors(processId))
            {
                var name = processes.Name(ancestor) ?? "";

                if (call?.Source is AudioSource.Application app)
                {
                    if (!string.Equals(name, app.ExecutableName, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    call = call with { Source = app with { ProcessId = ancestor } };
                }
                else if (CallApps.TryGetValue(name, out var label))
                {
                    call = new DetectedCall(label, new AudioSource.Application(ancestor, name));
                }
            }

            if (call != null)
            {
                return call;
            }
        }

        return null;
    }
}
