using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Account;

// One machine talking to the fake Lanvovex server, with a temporary folder for the library and downloads.
public abstract class AccountFixture : IDisposable
{
    protected readonly LanvovexFake Fake = new();
    protected readonly InMemorySettingsStore Settings = new();
    protected readonly InMemorySecretStore Secrets = new();
    protected readonly TestMachine Machine = new();
    protected readonly AppHttp Http;
    protected readonly AppVersion Version;
    protected readonly string Folder = Directory.CreateTempSubdirectory("pelvodor-account-").FullName;

    protected AccountFixture()
    {
        Http = new AppHttp(Fake);
        Version = new AppVersion(Machine, Machine);
    }

    public void Dispose()
    {
        Http.Dispose();
        Directory.Delete(Folder, true);
    }

    // The account on this machine; with fresh stores it is the same machine after a reinstall.
    protected LanvovexAccount NewAccount(bool reinstalled = false) => reinstalled
        ? new(Http, Version, new InMemorySecretStore(), new InMemorySettingsStore(), Machine, LanvovexFake.Address)
        : new(Http, Version, Secrets, Settings, Machine, LanvovexFake.Address);

    protected async Task<LanvovexAccount> SignedInAsync(string email)
    {
        var account = NewAccount();
        await account.RegisterAsync(email);
        return account;
    }

    // A library holding one recorded call that has no transcript yet.
    protected LibraryStore Library(LanvovexAccount account)
    {
        File.WriteAllBytes(Path.Combine(Folder, "call.ogg"), new byte[1000]);
        var database = AppDatabase.InMemory();
        database.SaveRecording(new Recording
        {
            FileName = "call.ogg", StartedAt = DateTimeOffset.UtcNow, Format = "ogg", Duration = 60, SizeBytes = 1000,
        });
        return new LibraryStore(Folder, database, new AISettings(Settings, Secrets), account,
            new AppLanguageSettings(Settings, Machine), Settings, Http, Version, new OpusAudio(), Machine, Machine);
    }
}
