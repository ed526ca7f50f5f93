/*
 * Trial prompt pages; Pitch, the default value, takes FocusFirst's fallback arm.
 */
namespace PelvoDor.App
{
    public enum TrialPromptPage { Pitch, Languages, SignIn }
}
