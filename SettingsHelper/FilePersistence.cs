/*
 * Raises FileChanged when Settings.json in the application's base folder is changed, created or
 * renamed, so that listeners can reload the settings. The watcher is built and switched on in the
 * constructor. Its events arrive on thread-pool threads, and a single save can raise several of
 * them.
 */
using System;
using System.IO;

namespace SettingsHelper
{
    /// <summary>
    /// Watches the settings file and tells when it is written
    /// </summary>
    public class FilePersistence
    {
        private readonly FileSystemWatcher _watcher;

        public event EventHandler FileChanged;

        public FilePersistence()
        {
            _watcher = new FileSystemWatcher(AppDomain.CurrentDomain.BaseDirectory, Settings.FileName);
            _watcher.Changed += (sender, e) => FileChanged?.Invoke(this, e);
            _watcher.Created += (sender, e) => FileChanged?.Invoke(this, e);
            _watcher.Renamed += (sender, e) => FileChanged?.Invoke(this, e);
            // Until this is set, the watcher raises no events.
            _watcher.EnableRaisingEvents = true;
        }
    }
}
