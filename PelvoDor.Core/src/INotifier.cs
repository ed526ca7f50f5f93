namespace PelvoDor.Core;

/// <summary>Shows a notification.</summary>
public interface INotifier
{
    void Notify(string title, string body, Action? opened = null);
}
