namespace PelvoDor.Core;

/// <summary>A CLDR plural form; the numbers run from Zero in CLDR order.</summary>
public enum PluralCategory { Zero, One, Two, Few, Many, Other }
