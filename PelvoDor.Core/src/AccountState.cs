namespace PelvoDor.Core;

// Where this machine's Lanvovex account stands:
//
//   SignedOut -> no account is signed in
//   Waiting   -> a sign-in for Email awaits its link, which expires at Expires
//   SignedIn  -> the account the machine records against
//   Sending   -> a recorded call is being carried to the backend
//
// SignedOut and Sending are fixed; Waiting and SignedIn carry their mail address because that is how
// the owner recognizes who a sign-in is for.

public abstract record AccountState
{
    /// <summary>
    /// The private constructor keeps derivation to the nested records, so these four are the only
    /// states an AccountState can be.
    /// </summary>
    private AccountState() { }

    public sealed record SignedIn(string Email) : AccountState;
    public sealed record SignedOut : AccountState;
    public sealed record Sending : AccountState;
    public sealed record Waiting(string Email, DateTimeOffset Expires) : AccountState;
}
