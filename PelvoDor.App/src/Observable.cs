using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelvoDor.App;

/// <summary>The base of every model the views bind to: raises PropertyChanged for what changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores a new value and reports it; false, and no report, when the value is the same.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    /// <summary>An empty name tells bindings that every property may have changed.</summary>
    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void ChangedAll(params string[] names)
    {
        foreach (var name in names) Changed(name);
    }
}
