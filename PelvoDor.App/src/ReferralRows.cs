namespace PelvoDor.App;

/// One group of free calls, and when it expires.
public sealed record ReferralLotRow(double Remaining, string Expires);

/// One invited friend, shown masked, with where the invitation stands.
public sealed record ReferralFriendRow(string Masked, string Status, bool IsApproved, bool IsRefused);
