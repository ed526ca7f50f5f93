// Stands in for the Windows.Win32.Foundation types that Microsoft.Windows.CsWin32 would generate
// (HRESULT, BOOL, PWSTR, HANDLE, PROPERTYKEY), by hand, with only what PelvoDor.Capture uses.
namespace Windows.Win32.Foundation;

internal readonly struct HRESULT
{
    internal static readonly HRESULT S_OK = (HRESULT)0;

    internal HRESULT(int value) => Value = value;

    public readonly int Value;

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new(value);

    public override string ToString() => $"0x{Value:X8}";
}

internal readonly struct BOOL
{
    internal BOOL(int value) => Value = value;

    public readonly int Value;

    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new(value ? 1 : 0);
}

internal readonly unsafe struct PWSTR
{
    internal PWSTR(char* value) => Value = value;

    public readonly char* Value;

    public override string ToString() => Value is null ? "" : new string(Value);
}

internal readonly struct HANDLE
{
    internal HANDLE(nint value) => Value = value;

    public readonly nint Value;
}

internal struct PROPERTYKEY
{
    public Guid fmtid;

    public uint pid;
}
