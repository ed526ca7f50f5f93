namespace PelvoDor.Core;

/// <summary>Whose a decision or an action is: mine, the other side's, or both.</summary>
public enum Owner { You, Them, Both }
