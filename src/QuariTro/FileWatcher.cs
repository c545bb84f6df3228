/*
 * Watches one directory, without subdirectories, and raises Changed with a file's path once that
 * file can be opened exclusively and has content. Change events put the path in a shared list. A
 * BackgroundWorker polls that list once a second, reporting ready files and dropping vanished
 * ones, and it is restarted when new paths arrive or when entries outlast a run. If the directory
 * is missing at construction, nothing is created and Changed never fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuariTro
{
    internal class FileWatcher
    {
        private System.IO.FileSystemWatcher Watcher { get; set; }

        /// <summary>
        /// Raised on the worker's thread, not the caller's, once for each ready file.
        /// </summary>
        public event Action<string> Changed;

        /// <summary>
        /// Paths waiting for their file to become ready; shared by watcher callbacks and the
        /// worker, and guarded by locking the list itself.
        /// </summary>
        private List<string> WatchList { get; set; }


        public FileWatcher(string path)
        {
            if (Directory.Exists(path))
            {
                Watcher = new System.IO.FileSystemWatcher(path);
                Watcher.NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.DirectoryName
                                 | NotifyFilters.Attributes
                                 | NotifyFilters.Size
                                 | NotifyFilters.LastWrite
                                 | NotifyFilters.LastAccess
                                 | NotifyFilters.CreationTime
                                 | NotifyFilters.Security;
                Watcher.Changed += OnChanged;
                Watcher.Created += OnCreated;
                Watcher.Deleted += OnDeleted;
                Watcher.Renamed += OnRenamed;
                Watcher.Error += OnError;
                Watcher.Filter = "*.*";
                Watcher.IncludeSubdirectories = false;
                Watcher.EnableRaisingEvents = true;

                WatchList = new List<string>();

                Worker = new BackgroundWorker();
                Worker.DoWork += Worker_DoWork;
                // An entry added while the worker was ending is picked up by a new run.
                Worker.RunWorkerCompleted += (s, e) =>
                {
                    lock (WatchList)
                        if (e.Error == null && WatchList.Count > 0 && !Worker.IsBusy) Worker.RunWorkerAsync();
                };
            }
        }

        private BackgroundWorker Worker;
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (WatchList.Count > 0)
            {
                // Iterates over a copy so entries can be removed inside the loop. The list is
                // shared with the watcher's event thread, so it is only touched under its lock.
                List<string> copy;
                lock (WatchList) copy = WatchList.ToList();
                foreach (var f in copy)
                {
                    // A file that stays locked or empty is kept and retried on the next pass.
                    if (File.Exists(f))
                    {
                        if (IsFileReady(f))
                        {
                            Changed?.Invoke(f);
                            lock (WatchList) WatchList.Remove(f);
                        }
                    }
                    else
                    {
                        // Paths whose file no longer exists are dropped without raising Changed.
                        lock (WatchList) WatchList.Remove(f);
                    }
                }
                // Spaces passes one second apart; the loop exits once every entry has been
                // reported or dropped.
                Thread.Sleep(1000);
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            this.Send(new NotifyMessage(NotifyType.Debug, e.FullPath));
            AddToWatchList(e.FullPath);
        }

        /// <summary>
        /// Duplicates are ignored, so a burst of change events for one file yields one entry and
        /// one Changed call.
        /// </summary>
        private void AddToWatchList(string path)
        {
            lock (WatchList)
            {
                if (!WatchList.Contains(path)) WatchList.Add(path);
                // RunWorkerAsync throws if the worker is already running, hence the IsBusy check
                // under the same lock.
                if (!Worker.IsBusy) Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// FileShare.None makes the open fail while another handle is open; a zero-length file, or
        /// any exception, also counts as not ready.
        /// </summary>
        private bool IsFileReady(string sFilename)
        {
            try
            {
                using (FileStream inputStream = File.Open(sFilename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (inputStream.Length > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
