namespace PelvoDor.Core;

/// <summary>What kind of calendar entry an agreement is.</summary>
public enum AgreementKind { Meeting, Deadline, Reminder, InPerson, Informal }
