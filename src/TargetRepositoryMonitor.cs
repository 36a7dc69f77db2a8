/*
 * Watches one targets folder with a FileSystemWatcher. Any folder created, deleted or renamed
 * directly in it raises TargetsChanged with empty arguments, so listeners must rescan the folder
 * themselves. Dispose turns watching off and releases the watcher.
 */
using System;
using System.IO;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Watches a targets folder for target folders that are created, deleted or renamed.
    /// </summary>
    public class TargetRepositoryMonitor : ITargetRepositoryMonitor
    {
        private FileSystemWatcher _watcher;

        public event EventHandler TargetsChanged;

        public TargetRepositoryMonitor(string directory)
        {
            _watcher = new FileSystemWatcher(directory);
            // Only folder name changes are reported; file changes and changes in deeper subfolders
            // are not.
            _watcher.NotifyFilter = NotifyFilters.DirectoryName;
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnChanged;
            _watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // This runs on a watcher thread-pool thread, so handlers must marshal to a UI thread
            // themselves.
            EventHandler handler = TargetsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }
}
