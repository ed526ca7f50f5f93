using System.ComponentModel;

namespace PelvoDor.App;

/// <summary>The update channel of a build that does not update itself: nothing to check, nothing pending.</summary>
public sealed class NoUpdateController : IUpdateController
{
    public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

    public bool IsEnabled => false;
    public bool ComesFromStore => false;
    public bool IsOutdated => false;
    public bool InstallsAutomatically { get => false; set { } }
    public bool IncludesBetas { get => false; set { } }
    public PendingUpdate? Pending => null;
    public DateTimeOffset? LastCheck => null;
    public bool CanCheck => false;
    public bool RestartWaitsForRecording => false;
    public void CheckNow() { }
    public void InstallNow() { }
    public void OpenStore() { }
}
