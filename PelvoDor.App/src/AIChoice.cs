namespace PelvoDor.App
{
    /// <summary>The radio choice behind the AI section card.</summary>
    public enum AIChoice { Account, Own, Skip }
}
