/*
 * Runs one background thread that copies files whose Archive attribute is set from each registered
 * drive directory into its matching original directory, keeping their relative paths. Callers add
 * register and unregister requests to a queue. Each pass of the loop applies the queue under a
 * lock, collects the archived files, copies each one through a temporary file and then sleeps ten
 * seconds. Neither GetInstance nor the constructor starts the thread, so StartWorker must run
 * before any pass happens, and StopWorker ends the thread and empties both lists. The last three
 * archived paths found are kept in a shared static array.
 */
namespace DirectorySync {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using TalnoZa;
    internal class ArchiveSyncWorker {
        /// <summary>
        /// Created on the first GetInstance call and replaced when GetInstance is called with
        /// restart.
        /// </summary>
        private static ArchiveSyncWorker instance = null;
        /// <summary>
        /// Index 0 holds the newest path and PushRecentPath shifts older paths down. Volatile
        /// applies to the array reference, not to its elements.
        /// </summary>
        public static volatile string[] recentPaths = new string[3];
        /// <summary>
        /// Register is 1 and Unregister is 2, so the default value 0 matches neither case in the
        /// worker's switch.
        /// </summary>
        private enum SyncAction {
            Register = 1,
            Unregister
        }
        /// <summary>
        /// Only the worker loop and StopWorker change this list, and the worker reads it without
        /// the lock because no other thread changes it while a pass runs.
        /// </summary>
        private List<SyncData> syncItems;
        /// <summary>
        /// Requests are applied in arrival order, so a Register followed by an Unregister for the
        /// same pair leaves it removed. This object is also the lock for both lists and is never
        /// reassigned.
        /// </summary>
        private List<KeyValuePair<SyncData, SyncAction>> pendingChanges;
        private Thread workerThread;
        /// <summary>
        /// This flag is checked only after a full pass, so a stop requested during a pass waits for
        /// the copying to finish.
        /// </summary>
        private volatile bool keepRunning = true;
        /// <summary>
        /// StopWorker reads this flag to choose between aborting a sleeping thread and joining one
        /// that is in the middle of a pass.
        /// </summary>
        private volatile bool isSleeping = true;
        /// <summary>
        /// The given list becomes the queue itself, so carried-over changes are applied on the
        /// first pass. The thread is created here but not started.
        /// </summary>
        private ArchiveSyncWorker(List<KeyValuePair<SyncData, SyncAction>> initialChanges) {
            syncItems = new List<SyncData>();
            pendingChanges = initialChanges;
            workerThread = new Thread(WorkerLoop);
            recentPaths[0] = string.Empty;
            recentPaths[1] = string.Empty;
            recentPaths[2] = string.Empty;
        }
        /// <summary>
        /// A restart carries every current registration into the new instance as a Register change,
        /// followed by the changes still queued, and aborts the old thread, if it still has one. The
        /// instance is cleared in finally, so it is rebuilt even if Abort throws. The new thread is
        /// not started here.
        /// </summary>
        public static ArchiveSyncWorker GetInstance(bool restart = false) {
            // This list stays empty unless a restart carries state over, and it is used only when
            // a new instance is built.
            List<KeyValuePair<SyncData, SyncAction>> changes = new List<KeyValuePair<SyncData, SyncAction>>();
            if (restart) {
                if (instance != null) {
                    lock (instance.pendingChanges) {
                        foreach (SyncData item in instance.syncItems) {
                            changes.Add(new KeyValuePair<SyncData, SyncAction>(item, SyncAction.Register));
                        }
                        // Current registrations go first, so a queued Unregister that follows them
                        // can still remove a carried-over item.
                        changes.AddRange(instance.pendingChanges);
                    }
                    try {
                        instance.workerThread?.Abort();
                    } finally {
                        instance = null;
                    }
                }
            }
            if (instance == null) {
                instance = new ArchiveSyncWorker(changes);
            }
            return instance;
        }
        // Callers queue from service threads while the worker applies the queue, so both lists are
        // changed, and read by other threads, only under the lock on pendingChanges.
        public void QueueAdd(SyncData syncData) {
            lock (pendingChanges) {
                pendingChanges.Add(new KeyValuePair<SyncData, SyncAction>(syncData, SyncAction.Register));
            }
        }
        public void QueueRemove(SyncData syncData) {
            lock (pendingChanges) {
                pendingChanges.Add(new KeyValuePair<SyncData, SyncAction>(syncData, SyncAction.Unregister));
            }
        }
        /// <summary>
        /// Only pairs already applied are queued for removal. A Register still waiting in the queue
        /// comes before these entries and survives this call.
        /// </summary>
        public void QueueAllForRemoval() {
            lock (pendingChanges) {
                foreach (SyncData item in syncItems) {
                    pendingChanges.Add(new KeyValuePair<SyncData, SyncAction>(item, SyncAction.Unregister));
                }
            }
        }
        private void WorkerLoop() {
            // The queue is applied under the lock, but collecting and copying run outside it, so
            // callers can keep queueing while files are copied.
            while (true) {
                Logger.Log(Strings.GetString(939), false);
                lock (pendingChanges) {
                    if (pendingChanges.Count > 0) {
                        Logger.Log(Strings.GetString(970) + pendingChanges.Count, false);
                        foreach (KeyValuePair<SyncData, SyncAction> pair in pendingChanges) {
                            Logger.Log(Strings.GetString(1005) + pair.Key.driveDirectory + Strings.GetString(1026) + (pair.Value == SyncAction.Register ? Strings.GetString(1060) : Strings.GetString(1047)), false);
                            switch (pair.Value) {
                            case SyncAction.Register:
                                Logger.Log(Strings.GetString(1067), false);
                                // Pairs match when both directories are equal under ordinal string
                                // comparison, and an exact duplicate is ignored.
                                if (syncItems.Count((existing) => existing.driveDirectory == pair.Key.driveDirectory && existing.originalDirectory == pair.Key.originalDirectory) == 0) {
                                    syncItems.Add(pair.Key);
                                }
                                break;
                            case SyncAction.Unregister:
                                Logger.Log(Strings.GetString(1092), false);
                                // Every matching pair is removed, whether or not it is the same
                                // object, and removing a pair that is not registered does nothing.
                                syncItems.RemoveAll((existing) => existing.driveDirectory == pair.Key.driveDirectory && existing.originalDirectory == pair.Key.originalDirectory);
                                break;
                            }
                        }
                        pendingChanges.Clear();
                    }
                }
                Logger.Log(Strings.GetString(1117) + syncItems.Count, false);
                Logger.Log(Strings.GetString(1152), false);
                List<ArchiveFileEntry> entries = CollectArchivedFiles();
                CopyArchivedFiles(entries);
                // A stop request ends the loop after the current pass and before the next sleep.
                if (!keepRunning) {
                    break;
                }
                isSleeping = true;
                Thread.Sleep(10000);
                isSleeping = false;
            }
        }
        /// <summary>
        /// A drive path can name a directory, which is searched recursively, or a single file. An
        /// exception for one item is logged and ends only that item, and entries already found for
        /// it are kept.
        /// </summary>
        private List<ArchiveFileEntry> CollectArchivedFiles() {
            List<ArchiveFileEntry> entries = new List<ArchiveFileEntry>();
            foreach (SyncData syncData in syncItems) {
                Logger.Log(Strings.GetString(1183) + syncData.driveDirectory, false);
                try {
                    // GetAttributes throws for a path that does not exist, so a missing drive path
                    // is logged and skipped.
                    FileAttributes attributes = File.GetAttributes(syncData.driveDirectory);
                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                        var directory = new DirectoryInfo(syncData.driveDirectory);
                        foreach (var file in directory.EnumerateFiles(Strings.GetString(1194), SearchOption.AllDirectories)) {
                            var isArchived = (file.Attributes & FileAttributes.Archive) == FileAttributes.Archive;
                            Logger.Log(Strings.GetString(1197) + file.FullName + Strings.GetString(1226) + (isArchived ? Strings.GetString(1266) : Strings.GetString(1251)), false);
                            if (isArchived) {
                                entries.Add(new ArchiveFileEntry(syncData.driveDirectory, syncData.originalDirectory, file.FullName));
                            }
                        }
                        continue;
                    }
                    // Here the root is the file itself, so the relative path is empty and the
                    // target is the original path as given.
                    var singleFile = new FileInfo(syncData.driveDirectory);
                    var singleArchived = (singleFile.Attributes & FileAttributes.Archive) == FileAttributes.Archive;
                    Logger.Log(Strings.GetString(1197) + singleFile.FullName + Strings.GetString(1226) + (singleArchived ? Strings.GetString(1266) : Strings.GetString(1251)), false);
                    if (singleArchived) {
                        entries.Add(new ArchiveFileEntry(syncData.driveDirectory, syncData.originalDirectory, singleFile.FullName));
                    }
                } catch (Exception ex) {
                    Logger.Log(ex.ToString(), true);
                }
            }
            return entries;
        }
        /// <summary>
        /// Each entry is handled on its own. A failure is logged and the loop moves on to the next
        /// entry.
        /// </summary>
        private void CopyArchivedFiles(List<ArchiveFileEntry> entries) {
            foreach (ArchiveFileEntry entry in entries) {
                Logger.Log(Strings.GetString(1273) + entry.SourceFile + Strings.GetString(1290) + entry.TargetFile, false);
                try {
                    // When the parent folder cannot be made, the entry is skipped with its Archive
                    // bit still set, so the next pass tries it again.
                    if (EnsureParentDirectory(entry.TargetFile)) {
                        FileInfo source = new FileInfo(entry.SourceFile);
                        // The bit is cleared before copying, so a write that lands during the copy
                        // sets it again and the file is copied on the next pass. A failed copy or
                        // rename sets it again too.
                        source.Attributes = source.Attributes & ~(FileAttributes.Archive);
                        try {
                            // The copy is written under a sibling name next to the target, and a
                            // leftover file with that name is overwritten.
                            FileInfo tempFile = source.CopyTo(entry.TargetFile + Strings.GetString(1299), true);
                            FileInfo existing = null;
                            try {
                                existing = new FileInfo(entry.TargetFile);
                            } catch (Exception) {
                            }
                            // The old target is moved aside, over a backup that an interrupted pass
                            // left, the new copy is renamed into place, and only then is the old file
                            // deleted. The target name is briefly absent between the two moves.
                            if (existing.Exists) {
                                File.Delete(entry.TargetFile + Strings.GetString(1306));
                                existing.MoveTo(entry.TargetFile + Strings.GetString(1306));
                                tempFile.MoveTo(entry.TargetFile);
                                // MoveTo updates this FileInfo to its new path, so this call
                                // deletes the moved-aside backup and not the new file.
                                existing.Delete();
                            } else {
                                tempFile.MoveTo(entry.TargetFile);
                            }
                        } catch (Exception) {
                            // The exception is rethrown so the outer handler logs it.
                            source.Attributes = source.Attributes | FileAttributes.Archive;
                            throw;
                        }
                    }
                } catch (Exception ex) {
                    Logger.Log(ex.ToString(), true);
                }
            }
        }
        /// <summary>
        /// Missing ancestors are created from the top down by recursion. This returns false if any
        /// level cannot be created, or the root itself is missing.
        /// </summary>
        private bool EnsureParentDirectory(string path) {
            // For a root path, GetDirectoryName returns null and Directory.Exists then returns
            // false.
            var parent = Path.GetDirectoryName(path);
            if (Directory.Exists(parent)) {
                return true;
            }
            // For example, for "C:\a\b\f.txt" this checks "C:\a\b" and then recurses to check
            // "C:\a", so folders are created starting from the highest missing one.
            if (parent != null && EnsureParentDirectory(parent)) {
                try {
                    Directory.CreateDirectory(parent);
                    return true;
                } catch (Exception ex) {
                    Logger.Log(ex.ToString(), true);
                }
            }
            return false;
        }
        /// <summary>
        /// Both paths are computed once, when the collector finds the file.
        /// </summary>
        private struct ArchiveFileEntry {
            public ArchiveFileEntry(string sourceRoot, string targetRoot, string filePath) {
                // The +1 skips the separator after the root. For example, root "D:\w" and file
                // "D:\w\a\b.txt" give "a\b.txt"; a root that is the file itself gives "".
                var relativePath = filePath.Length > sourceRoot.Length ? filePath.Substring(sourceRoot.Length + 1) : string.Empty;
                // Every entry records its path, so after a collection the array holds the last
                // three archived files that were found.
                PushRecentPath(filePath);
                SourceFile = Path.Combine(sourceRoot, relativePath);
                TargetFile = Path.Combine(targetRoot, relativePath);
            }
            public string SourceFile;
            public string TargetFile;
        }
        private static void PushRecentPath(string path) {
            recentPaths[2] = recentPaths[1];
            recentPaths[1] = recentPaths[0];
            recentPaths[0] = path;
        }
        /// <summary>
        /// Abort stops a sleeping thread at once, while Join waits for the current pass and the
        /// keepRunning check. If an exception is thrown, the lists are left unchanged and false is
        /// returned.
        /// </summary>
        internal bool StopWorker() {
            keepRunning = false;
            try {
                if (isSleeping) {
                    workerThread.Abort();
                } else {
                    workerThread.Join();
                }
                // A stopped thread cannot be started again, so the reference is dropped and
                // StartWorker builds a new one.
                workerThread = null;
                lock (pendingChanges) {
                    pendingChanges.Clear();
                    syncItems.Clear();
                }
                return true;
            } catch (Exception ex) {
                Logger.Log(ex.ToString(), true);
            }
            return false;
        }
        /// <summary>
        /// If starting the thread throws, the method calls itself once with isRetry set and returns
        /// false if that attempt also fails.
        /// </summary>
        internal bool StartWorker(bool isRetry = false) {
            workerThread = new Thread(WorkerLoop);
            recentPaths[0] = string.Empty;
            recentPaths[1] = string.Empty;
            recentPaths[2] = string.Empty;
            try {
                keepRunning = true;
                isSleeping = false;
                workerThread.Start();
                return true;
            } catch (Exception ex) {
                Logger.Log(ex.ToString(), true);
                if (!isRetry) {
                    return StartWorker(true);
                }
            }
            return false;
        }
    }
}
