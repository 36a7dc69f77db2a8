namespace SimTargetManagement.Core
{
    /// <summary>
    /// Methods of the target proxy (proxy id 0). Method 0x0 starts a program.
    /// </summary>
    public enum MethodID : uint
    {
        CheckIfProgramIsRunning = 1,
        TerminateProgram,
        LaunchApplet,
        CheckIfAppletIsRunning,
        TerminateApplet
    }
}
