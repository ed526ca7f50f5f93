namespace PelvoDor.Core;

/// <summary>The system's preferred languages, first choice first.</summary>
public interface ISystemLanguages
{
    IReadOnlyList<string> PreferredLanguages { get; }
}
