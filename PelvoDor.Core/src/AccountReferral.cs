namespace PelvoDor.Core;

//
// One of the people this account has referred
//
// Masked is the redacted email address, Status the state of the referral, and
// CreatedAt when the link was made.  Id is a handle built from the masked
// address and the time it was added
//
public sealed record ReferralFriend(string? Masked, string Status, DateTimeOffset CreatedAt)
{
    // The masked address plus the creation time in seconds since the epoch
    public string Id => FormattableString.Invariant($"{Masked}-{CreatedAt.ToUnixTimeMilliseconds() / 1000.0}");
}

//
// This account's referral program
//
// Agreed is whether the account has agreed to the terms, TermsURL and
// TermsVersion describe the revision in force, Reward is the referral credit,
// and MaxPerYear caps how many referrals count towards it in any one year.
// Code is the account's own referral code, Link is its referral URL, and
// Friends is every link it has made
//
public sealed record AccountReferral(
    bool Agreed,
    string? TermsVersion,
    Uri? TermsURL,
    double Reward,
    int MaxPerYear,
    string? Code,
    Uri? Link,
    ValueList<ReferralFriend> Friends);

// An account service answer that could not be read
//
// Either carries the server's message, or marks an answer the client did not
// expect
public sealed class AccountError : Exception
{
    /// <summary>
    /// Private, so every error comes from Server or Unexpected and IsUnexpected always matches the
    /// source of the message.
    /// </summary>
    private AccountError(string message, bool isUnexpected) : base(message)
    {
        IsUnexpected = isUnexpected;
    }

    /// <summary>
    /// True only for errors from Unexpected; when false, Message is the server's own text.
    /// </summary>
    public bool IsUnexpected { get; }

    public static AccountError Server(string message) => new(message, isUnexpected: false);
    /// <summary>
    /// Takes no input, so the message is fixed text and never server content.
    /// </summary>
    public static AccountError Unexpected() => new(L.T("The Lanvovex service sent an unexpected answer."), isUnexpected: true);
}
