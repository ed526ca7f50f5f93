namespace PelvoDor.Core;

/// <summary>What became of an agreement: only suggested, added to a calendar, or dismissed.</summary>
public enum AgreementStatus { Suggested, Added, Dismissed }
