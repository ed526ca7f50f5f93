using System;
using System.ComponentModel;

namespace PelvoDor.App
{
    /// <summary>What General in Settings needs from the app's update logic.</summary>
    public interface IUpdateController : INotifyPropertyChanged
    {
        /// <summary>False in a build that does not update itself.</summary>
        bool IsEnabled { get; }
        /// <summary>Updates come through the Microsoft Store.</summary>
        bool ComesFromStore { get; }
        /// <summary>
        /// General binds to these through INotifyPropertyChanged, so an implementation raises
        /// PropertyChanged whenever they change.
        /// </summary>
        bool IsOutdated { get; }
        /// <summary>
        /// InstallsAutomatically and IncludesBetas are the only members with setters.
        /// </summary>
        bool InstallsAutomatically { get; set; }
        bool IncludesBetas { get; set; }
        PendingUpdate? Pending { get; }
        DateTimeOffset? LastCheck { get; }
        bool CanCheck { get; }
        bool RestartWaitsForRecording { get; }
        void CheckNow();
        void InstallNow();
        void OpenStore();
    }
}
