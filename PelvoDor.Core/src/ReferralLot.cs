namespace PelvoDor.Core;

//
// The free credits still held in the referral layer
//
// Each lot is an amount of referral credit still remaining and the moment it
// expires.  The lots are returned alongside the aggregate Referral field.
//
public sealed record ReferralLot(double Remaining, DateTimeOffset ExpiresAt);
