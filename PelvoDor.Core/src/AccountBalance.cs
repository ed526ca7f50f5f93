namespace PelvoDor.Core;

//
// An account's spendable balance
//
// Free is what's left of the daily layer right now, DailyFree is what a fresh
// day would be given, and ResetsAt is when the allowance is refilled.
// CanSpend tells whether the account may spend.  Referral is the credit
// layered behind the daily layer, and ReferralLots lists it lot by lot.
//
public sealed record AccountBalance(
    double Free,
    double DailyFree,
    DateTimeOffset? ResetsAt,
    bool CanSpend)
{
    /// <summary>
    /// Zero unless set, because it sits outside the positional parameters and must be given in an
    /// initializer.
    /// </summary>
    public double Referral { get; init; }
    /// <summary>
    /// Starts empty, so a balance built without lots has a list rather than null.
    /// </summary>
    public ValueList<ReferralLot> ReferralLots { get; init; } = ValueList.Create<ReferralLot>();
}
