namespace PelvoDor.Core;

/// <summary>Opens links and files with the system's handlers.</summary>
public interface ILinkOpener
{
    void Open(string link);
    void OpenFile(string path);
}
