namespace PelvoDor.Core;

/// <summary>A notifier that shows nothing.</summary>
public sealed class NoNotifier : INotifier
{
    /// <summary>
    /// It holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoNotifier Instance = new();

    public void Notify(string title, string body, Action? opened = null)
    {
    }
}
