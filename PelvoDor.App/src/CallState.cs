/*
 * Call states; None is declared last, so default(CallState) is Processing, not None.
 */
namespace PelvoDor.App
{
    public enum CallState { Processing, Transcribing, Summarizing, Summarized, Transcribed, Failed, AudioOnly, None }
}
