namespace Shared.Client.App
{
    /// <summary>
    /// Status of a profile switch.
    /// </summary>
    public enum ProfileSwitching
    {
        None,
        Switching,
        Switched,
        Failed
    }
}
