namespace PelvoDor.Core;

/// <summary>Moves files to the trash.</summary>
public interface IFileTrash
{
    void Trash(string path);
}
