namespace PelvoDor.App
{
    /// <summary>
    /// General holds the update options described by IUpdateController.
    /// </summary>
    public enum SettingsTab { General, AI, Advanced, License }
}
