using System;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Tells when targets are added to, removed from or renamed in a repository.
    /// Disposing it stops the watching.
    /// </summary>
    public interface ITargetRepositoryMonitor : IDisposable
    {
        event EventHandler TargetsChanged;
    }
}
