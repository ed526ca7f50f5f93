/*
 * Checks how AI settings keep API keys when presets are chosen for transcription and for
 * summaries, and how the connection check uses the server's model list. Keys are kept per preset
 * and purpose, and one cloud preset used for both purposes shares a key. A fresh AISettings over
 * the same settings and secret stores reads everything back.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.AI;

public sealed class SettingsTests : AIFixture
{
    [Fact]
    public void EachPresetKeepsItsOwnKey()
    {
        var library = Open();
        library.AI.Transcription = library.AI.Transcription with { ApiKey = "local-key" };

        var groq = AIPreset.Named("groq")!;
        // No key is stored yet for this preset, so choosing it sets the preset's server and model
        // with an empty key.
        library.Choose(groq, AIPurpose.Transcription);
        Assert.Equal((groq.Server, "", groq.TranscriptionModel),
            (library.AI.Transcription.Server, library.AI.Transcription.ApiKey, library.AI.Transcription.Model));
        library.AI.Transcription = library.AI.Transcription with { ApiKey = "groq-key" };
        // Switching back restores the default server and the key entered earlier, so the preset's
        // key was saved rather than overwritten.
        library.Choose(AIPreset.Local, AIPurpose.Transcription);
        Assert.Equal((TranscriptionSettings.DefaultServer, "local-key"), (library.AI.Transcription.Server, library.AI.Transcription.ApiKey));

        // The same cloud service for both purposes shares its key.
        var openai = AIPreset.Named("openai")!;
        library.Choose(openai, AIPurpose.Summary);
        library.AI.Summary = library.AI.Summary with { ApiKey = "sk-openai" };
        // Transcription picks up the key entered under the summary purpose, because both use the
        // same preset.
        library.Choose(openai, AIPurpose.Transcription);
        Assert.Equal("sk-openai", library.AI.Transcription.ApiKey);

        // A restart reads the chosen presets and their keys from the secret store.
        var again = new AISettings(Settings, Secrets);
        // The second preset's transcription key is still stored under its own account after the
        // switch away from it.
        Assert.Equal(("openai", "sk-openai", openai.SummaryModel), (again.Transcription.Preset, again.Transcription.ApiKey, again.Summary.Model));
        Assert.Equal("groq-key", Secrets.Get(AISettings.KeyAccount("transcription", "groq")));
    }

    [Fact]
    public async Task ConnectionCheckReadsTheModelList()
    {
        var library = Open();
        // Clearing the model lets the summary check choose one from the server's list.
        library.AI.Summary = library.AI.Summary with { Model = "" };

        await library.CheckConnectionAsync();
        await library.CheckSummaryConnectionAsync();

        Assert.Equal("Connected; model “whisper-1” is available.", library.ConnectionStatus);
        // No summary model was chosen: the likeliest chat model of the list is taken and kept.
        Assert.Equal("Connected; model “qwen-chat” is available.", library.SummaryConnectionStatus);
        // The chosen model is written back into the settings, not only shown.
        Assert.Equal("qwen-chat", library.AI.Summary.Model);

        // The fake server now takes only this key, so the fixture's key is answered with 401.
        Server.Key = "another-key";
        await library.CheckConnectionAsync();
        Assert.Equal($"{AIServer.Speech} refused the API key.", library.ConnectionStatus);
    }
}
