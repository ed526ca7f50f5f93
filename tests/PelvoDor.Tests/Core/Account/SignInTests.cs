/*
 * Checks the Lanvovex account against the fake: signing in by polling an emailed link, reading the
 * balance, inviting a friend, signing out, deleting the account, and a library refusing to
 * transcribe when the balance is empty. Accounts share the fixture's stores unless made as
 * reinstalled, which gives them empty ones.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Account;

public sealed class SignInTests : AccountFixture
{
    [Fact]
    public async Task TheEmailLinkIsPolledUntilTheTokenComesAndTheBalanceIsRead()
    {
        var account = await SignedInAsync("ada@example.com");

        Assert.Equal(new AccountState.SignedIn("ada@example.com"), account.State);
        // Two waiting polls and a third that returns the token.
        Assert.Equal(3, Fake.Requests.Count(seen => seen.Path.EndsWith("/poll")));
        Assert.Equal(0, account.Balance!.Free);
        // A new account on the same stores is signed in, so the token was kept in the secret
        // store.
        Assert.True(NewAccount().IsSignedIn);

        Fake.Credit("ada@example.com", 2.5);
        await account.RefreshAsync();
        Assert.Equal(2.5, account.Balance!.Free);
        // With a positive balance the account reports nothing that blocks spending.
        Assert.Null(account.SpendingBlock);
    }

    [Fact]
    public async Task AnInviteCodeBringsAFriendToTheReferral()
    {
        var ada = await SignedInAsync("ada@example.com");
        await ada.RefreshReferralAsync();
        Assert.True(ada.InvitesAreOpen);
        Assert.Equal(new Uri(LanvovexFake.Address, "r/" + ada.Referral.Code), ada.Referral.Link);

        // Fresh stores on the same machine, so this account starts signed out.
        var bob = NewAccount(reinstalled: true);
        await bob.RegisterAsync("bob@example.com", ada.Referral.Code!);
        Assert.StartsWith("Invite accepted", bob.Message);
        await ada.RefreshReferralAsync();
        // The inviter's list now shows the friend, masked.
        Assert.Equal("b***", Assert.Single(ada.Referral.Friends).Masked);
    }

    [Fact]
    public async Task SigningOutForgetsTheTokenHereAndOnTheServer()
    {
        var account = await SignedInAsync("ada@example.com");
        await account.SignOutAsync();

        Assert.False(account.IsSignedIn);
        Assert.Null(Secrets.Get(account.TokenAccount));
        // The token is revoked on the server with a DELETE that returns 204.
        Assert.Equal(("DELETE", "v1/auth/token", 204), Fake.Requests.Select(seen => (seen.Method, seen.Path, seen.Status)).Last());
        Assert.False(NewAccount().IsSignedIn);
    }

    [Fact]
    public async Task DeletingTheAccountRemovesItOnTheServerAndSignsOut()
    {
        var account = await SignedInAsync("ada@example.com");
        await account.DeleteAccountAsync();

        Assert.False(Fake.Knows("ada@example.com"));
        Assert.False(account.IsSignedIn);
        Assert.Equal("Your Lanvovex account was deleted.", account.Message);
    }

    [Fact]
    public async Task AnAccountWithoutBalanceSendsNoCall()
    {
        var account = await SignedInAsync("ada@example.com");
        var library = Library(account);

        await library.TranscribeAsync(library.Recordings[0]);
        // The library's only error is the account's spending block, and no job reached the server.
        Assert.Equal(account.SpendingBlock, Assert.Single(library.TranscriptionErrors).Value);
        Assert.Equal(0, Fake.Count("v1/audio/transcriptions/jobs"));
    }
}
