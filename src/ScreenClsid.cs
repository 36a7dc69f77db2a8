namespace SimTargetManagement.Core
{
    /// <summary>
    /// Screens of a target that send ScreenUpdateEventArgs.
    /// </summary>
    public enum ScreenClsid
    {
        AEECLSID_DISPLAY1
    }
}
