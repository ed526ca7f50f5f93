/*
 * Checks AppUpdates against releases served by the fake. Each test makes its own Ed25519 key and a
 * random 100,000-byte installer, signs it, and gives AppUpdates the matching public key, so only
 * those bytes can pass. The tests cover reading and downloading a release, refusing altered
 * downloads, and raising UpdateRequired when the server demands a newer build.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Account;

public sealed class UpdateTests : AccountFixture
{
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    readonly byte[] installer = RandomNumberGenerator.GetBytes(100_000);

    /// <summary>
    /// Every test starts with the fake serving this installer and its signature.
    /// </summary>
    public UpdateTests() => (Fake.Installer, Fake.Signature) = (installer, Sign(installer));

    byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    AppUpdates Updates() =>
        new(Http, Version, Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()), LanvovexFake.Address);

    [Fact]
    public async Task TheLatestReleaseIsReadAndItsDownloadAccepted()
    {
        var updates = Updates();
        var release = await updates.LatestAsync(false, AppRelease.X64);

        Assert.Equal(("2.0.9", 413L, AppRelease.X64), (release!.Version, release.Build, release.Architecture));
        Assert.True(updates.IsNewer(release));
        Assert.Equal(installer, File.ReadAllBytes(await updates.DownloadAsync(release, Folder)));
        // An Arm64 request gets 404 from the fake, read as no release.
        Assert.Null(await updates.LatestAsync(false, AppRelease.Arm64));
    }

    public enum Tampering { ExtraByte, ChangedByte, ChangedByteWithItsHash }

    [Theory]
    [InlineData(Tampering.ExtraByte)]
    [InlineData(Tampering.ChangedByte)]
    [InlineData(Tampering.ChangedByteWithItsHash)]
    public async Task ADownloadThatIsNotTheSignedFileIsRefused(Tampering tampering)
    {
        var changed = installer.ToArray();
        // Flipping the lowest bit of one byte is the smallest change to the file.
        changed[12_345] ^= 1;
        // ExtraByte serves more bytes than the stated length; ChangedByte serves bytes that do not
        // match the stated hash; ChangedByteWithItsHash states the length and hash of the changed
        // file, which leaves the signature over the original as the only mismatch.
        if (tampering == Tampering.ExtraByte) Fake.Served = [.. installer, 0];
        if (tampering == Tampering.ChangedByte) Fake.Served = changed;
        if (tampering == Tampering.ChangedByteWithItsHash) Fake.Installer = changed;
        var updates = Updates();
        var release = await updates.LatestAsync(false, AppRelease.X64);

        await Assert.ThrowsAsync<UpdateRefused>(() => updates.DownloadAsync(release!, Folder));
        // A refused download leaves no file in the folder.
        Assert.Empty(Directory.GetFiles(Folder));
    }

    [Fact]
    public async Task AServerAskingForANewerBuildRaisesUpdateRequired()
    {
        Fake.OffersTrial = true;
        var account = NewAccount();
        await account.StartTrialAsync();
        var library = Library(account);
        var required = 0;
        Version.UpdateRequired += () => required++;

        // Set after the trial started, so only the transcription request meets the 426 refusal.
        Fake.MinimumBuild = 413;
        await library.TranscribeAsync(library.Recordings[0]);
        // UpdateRequired is raised exactly once, and the refusal text becomes the call's error.
        Assert.Equal(1, required);
        Assert.Equal("Refused: update_required", Assert.Single(library.TranscriptionErrors).Value);
    }
}
