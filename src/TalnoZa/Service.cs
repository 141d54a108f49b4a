/*
 * Implements the service contract. Each operation that takes an auth token runs through Run, which
 * checks the configured AuthToken and turns exceptions into logged errors and a false answer. Sync
 * registration is forwarded to the ArchiveSyncWorker singleton. Symbolic links made here are
 * remembered in a process-wide dictionary, so revertSymlink and revertSymLinks can later replace
 * them with copies of their targets. RAM disk work starts sc.exe and format.com from PATH, calls
 * kernel32 to remove mount points and calls user32 to broadcast a drive removal. Failures answer
 * false, and their text is read back through getLastError.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DirectorySync;
namespace TalnoZa
{
    public class Service : IService
    {
        /// <summary>
        /// Bit in createSymLink's flags that marks a folder link; revertSymLinks later uses the
        /// remembered bit to choose folder or file handling.
        /// </summary>
        private const uint SymbolicLinkFlagDirectory = 1;
        /// <summary>
        /// Flags and recipient set for BroadcastSystemMessage: skip this process, do not wait on
        /// hung receivers, and send to applications.
        /// </summary>
        private const int BsfIgnoreCurrentTask = 0x2;
        private const int BsfNoHang = 0x8;
        private const int BsmApplications = 0x8;
        /// <summary>
        /// WM_DEVICECHANGE carrying DBT_DEVICEREMOVECOMPLETE about a volume, so lParam must point
        /// to a volume broadcast header.
        /// </summary>
        private const int WmDeviceChange = 0x219;
        private const int DbtDeviceRemoveComplete = 0x8004;
        private const int DbtDevtypVolume = 2;

        /// <summary>
        /// Links made by createSymLink, by location: the target and whether it is a folder. They
        /// are remembered for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, bool>> symLinks = new Dictionary<string, KeyValuePair<string, bool>>();

        /// <summary>
        /// Mirrors the Win32 DEV_BROADCAST_VOLUME layout; the field order and sequential layout
        /// must match it, or the receiver reads the fields at the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastVolume
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public int UnitMask;
            public short Flags;
        }

        /// <summary>
        /// SetLastError lets LogWin32Error read the failure code. The result is marshaled as a
        /// one-byte bool because CreateSymbolicLink returns BOOLEAN, not BOOL.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSymbolicLink(string symlinkFileName, string targetFileName, uint flags);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeleteVolumeMountPoint(string volumeMountPoint);

        /// <summary>
        /// A positive return means success, which MessageDriveRemoved checks.
        /// </summary>
        [DllImport("user32", SetLastError = true)]
        private static extern int BroadcastSystemMessage(int flags, ref int recipients, int message, IntPtr wParam, ref DevBroadcastVolume lParam);

        /// <summary>
        /// Every operation that takes auth goes through this. A token that is not AuthToken is
        /// refused and logged as an error; otherwise any exception of the operation is logged as an
        /// error and answers false.
        /// </summary>
        private static bool Run(string auth, Func<bool> operation)
        {
            // When AuthToken is not set, every request is refused, including one whose auth is
            // null.
            string token = ConfigurationManager.AppSettings["AuthToken"];
            if (token == null || auth != token)
            {
                Logger.Log("Refused: wrong auth token", true);
                return false;
            }
            try
            {
                // A false answer from the operation passes through unchanged.
                return operation();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString(), true);
                return false;
            }
        }

        /// <summary>
        /// Must be called straight after the failing native call, before anything else can
        /// overwrite the last Win32 error. It answers false, so callers can return it directly or
        /// place it after ||.
        /// </summary>
        private static bool LogWin32Error(string call)
        {
            Logger.Log(call + " failed: Win32 error " + Marshal.GetLastWin32Error(), true);
            return false;
        }

        /// <summary>
        /// Starts a program found on PATH; true when it exits 0, else its output is logged.
        /// </summary>
        private static bool RunProgram(string fileName, string arguments)
        {
            // UseShellExecute must be false to redirect output; the file name is then looked up on
            // PATH, where the test fixture puts its stubs folder first.
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // cannot block and deadlock both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    return true;
                }
                Logger.Log(fileName + " " + arguments + " exited with " + process.ExitCode + ": " + output, true);
                return false;
            }
        }

        public string getLastError()
        {
            return Logger.LastError;
        }

        public bool checkAlive()
        {
            return true;
        }

        /// <summary>
        /// Not run through Run: a null argument throws, and WCF returns that to the client as a
        /// fault.
        /// </summary>
        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            if (composite == null)
            {
                throw new ArgumentNullException("composite");
            }
            if (composite.BoolValue)
            {
                // Appends to the incoming value: "x" becomes "xSuffix". With BoolValue false, the
                // object comes back unchanged.
                composite.StringValue += "Suffix";
            }
            return composite;
        }

        public bool registerSyncData(SyncData sync, string auth)
        {
            return Run(auth, () =>
            {
                // True means only that QueueAdd returned; any copying happens later in the
                // worker's passes.
                ArchiveSyncWorker.GetInstance().QueueAdd(sync);
                return true;
            });
        }

        public bool unregisterSyncData(SyncData sync, string auth)
        {
            return Run(auth, () =>
            {
                ArchiveSyncWorker.GetInstance().QueueRemove(sync);
                return true;
            });
        }

        public bool unregisterAllSyncData(string auth)
        {
            return Run(auth, () =>
            {
                ArchiveSyncWorker.GetInstance().QueueAllForRemoval();
                return true;
            });
        }

        public bool StartSync(string auth)
        {
            // This is the only caller that passes true to GetInstance. The tests rely on StartSync
            // after StopSync giving a running worker.
            return Run(auth, () => ArchiveSyncWorker.GetInstance(true).StartWorker());
        }

        public bool StopSync(string auth)
        {
            return Run(auth, () => ArchiveSyncWorker.GetInstance().StopWorker());
        }

        public string[] lastProcessed()
        {
            // Needs no token and returns the worker's recentPaths array as it stands.
            return ArchiveSyncWorker.recentPaths;
        }

        public bool createSymLink(string symLinkLocation, string symLinkTarget, uint flags, string auth)
        {
            return Run(auth, () =>
            {
                // flags goes to Windows unchanged; the tests use 1 for a folder link and 0 for a
                // file link.
                if (!CreateSymbolicLink(symLinkLocation, symLinkTarget, flags))
                {
                    return LogWin32Error("CreateSymbolicLink " + symLinkLocation);
                }
                lock (symLinks)
                {
                    // Recorded only after a successful create. The indexer replaces an earlier
                    // entry for the same location instead of throwing.
                    symLinks[symLinkLocation] = new KeyValuePair<string, bool>(symLinkTarget, (flags & SymbolicLinkFlagDirectory) != 0);
                }
                return true;
            });
        }

        /// <summary>
        /// Removes the link itself, never its target, and forgets it.
        /// </summary>
        private static void DeleteLink(string path, bool isFolder)
        {
            if (isFolder)
            {
                // isFolder must match the link's kind, because File.Delete does not remove a
                // folder link and Directory.Delete does not remove a file.
                Directory.Delete(path);
            }
            else
            {
                File.Delete(path);
            }
            lock (symLinks)
            {
                // Forgotten only after the delete succeeded, so a delete that throws leaves the
                // entry in place. Removing an unknown path does nothing.
                symLinks.Remove(path);
            }
        }

        public bool deleteSymlink(string path, bool isFolder, string auth)
        {
            return Run(auth, () =>
            {
                DeleteLink(path, isFolder);
                return true;
            });
        }

        /// <summary>
        /// Creates target first, then copies each file, then each subfolder through the same
        /// method. File.Copy does not overwrite, so an existing file at the destination throws.
        /// </summary>
        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// Replaces a remembered link by a copy of its target; a path the service did not link is
        /// refused. Failures are logged as errors.
        /// </summary>
        private static bool RevertLink(string path, bool isFolder)
        {
            KeyValuePair<string, bool> link;
            lock (symLinks)
            {
                // The entry is read under the lock; DeleteLink takes the lock again later to
                // forget it.
                if (!symLinks.TryGetValue(path, out link))
                {
                    Logger.Log("Not a link made by this service: " + path, true);
                    return false;
                }
            }
            try
            {
                // The link has to go first, because the copy is written to the same path.
                DeleteLink(path, isFolder);
                if (isFolder)
                {
                    // link.Key is the remembered target: a link at X pointing to folder T becomes
                    // a real folder X that holds copies of T's files and subfolders.
                    CopyFolder(link.Key, path);
                }
                else
                {
                    File.Copy(link.Key, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString(), true);
                return false;
            }
        }

        public bool revertSymlink(string path, bool isFolder, string auth)
        {
            // isFolder comes from the caller, not from the remembered entry.
            return Run(auth, () => RevertLink(path, isFolder));
        }

        public bool revertSymLinks(string auth)
        {
            return Run(auth, () =>
            {
                List<KeyValuePair<string, KeyValuePair<string, bool>>> links;
                lock (symLinks)
                {
                    // A snapshot is taken under the lock, because RevertLink removes entries from
                    // symLinks while the loop runs.
                    links = symLinks.ToList();
                }
                bool allReverted = true;
                foreach (KeyValuePair<string, KeyValuePair<string, bool>> link in links)
                {
                    // &= keeps the loop going after a failure, so every link is tried and a single
                    // failure makes the answer false. With no links, the answer is true.
                    allReverted &= RevertLink(link.Key, link.Value.Value);
                }
                return allReverted;
            });
        }

        public bool cleanupFolder(string path, string auth)
        {
            return Run(auth, () =>
            {
                // Empties the folder but keeps it; files are deleted first, then each subfolder
                // recursively.
                DirectoryInfo folder = new DirectoryInfo(path);
                foreach (FileInfo file in folder.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subfolder in folder.GetDirectories())
                {
                    subfolder.Delete(true);
                }
                return true;
            });
        }

        public void RemoveSyncAndSymlinkData(string auth)
        {
            // Run's answer is discarded because this operation returns nothing; a refused token or
            // a failure shows only through getLastError.
            Run(auth, () =>
            {
                lock (symLinks)
                {
                    // Only forgets the links; they stay on disk, so a later revertSymLinks leaves
                    // them as links.
                    symLinks.Clear();
                }
                ArchiveSyncWorker.GetInstance().QueueAllForRemoval();
                return true;
            });
        }

        public bool loadDriver(string auth)
        {
            // The service name comes from the DriverName setting; success means sc.exe exited with
            // 0.
            return Run(auth, () => RunProgram("sc.exe", "start " + ConfigurationManager.AppSettings["DriverName"]));
        }

        public bool formatDalrovex(char driveLetter, string label, string auth)
        {
            // For drive R labelled Ram this runs "R: /FS:NTFS /V:Ram /Q /Y". /Q is a quick format,
            // and /Y answers format's prompt so it runs unattended.
            return Run(auth, () => RunProgram("format.com", driveLetter + ": /FS:NTFS /V:" + label + " /Q /Y"));
        }

        public bool removeRamdisk(string mountpoint, string auth)
        {
            // The || calls LogWin32Error only when the removal fails, and LogWin32Error answers
            // false.
            return Run(auth, () => DeleteVolumeMountPoint(mountpoint) || LogWin32Error("DeleteVolumeMountPoint " + mountpoint));
        }

        public DriveInfo[] getAllRamDisks(string auth)
        {
            // Starts empty, so a refused token or an exception returns an empty array rather than
            // null.
            DriveInfo[] ramDisks = new DriveInfo[0];
            Run(auth, () =>
            {
                // IsReady is tested first because VolumeLabel and TotalSize throw on a drive that
                // is not ready. Each match is mapped to the contract's DriveInfo.
                ramDisks = System.IO.DriveInfo.GetDrives()
                    .Where((drive) => drive.IsReady && drive.DriveType == DriveType.Ram)
                    .Select((drive) => new DriveInfo { Name = drive.Name, VolumeLabel = drive.VolumeLabel, TotalSize = drive.TotalSize })
                    .ToArray();
                return true;
            });
            return ramDisks;
        }

        /// <summary>
        /// Tells Windows that the drive is gone: WM_DEVICECHANGE with DBT_DEVICEREMOVECOMPLETE and
        /// the drive's bit in the unit mask (A is bit 0).
        /// </summary>
        public int MessageDriveRemoved(char driveLetter, string auth)
        {
            // Stays 0 when the token is refused. Otherwise it holds the broadcast's own return,
            // even when that return marks a failure.
            int result = 0;
            Run(auth, () =>
            {
                DevBroadcastVolume volume = new DevBroadcastVolume();
                volume.Size = Marshal.SizeOf(typeof(DevBroadcastVolume));
                volume.DeviceType = DbtDevtypVolume;
                // For 'r', the letter is upper-cased to 'R', 'R' - 'A' is 17, and the mask is 1 <<
                // 17. Upper-casing makes the letter's case irrelevant.
                volume.UnitMask = 1 << (char.ToUpperInvariant(driveLetter) - 'A');
                // Passed by ref because Windows may write back the recipients that actually
                // received the message.
                int recipients = BsmApplications;
                // The event code travels in wParam and the volume header in lParam, as
                // WM_DEVICECHANGE expects.
                result = BroadcastSystemMessage(BsfIgnoreCurrentTask | BsfNoHang, ref recipients, WmDeviceChange, new IntPtr(DbtDeviceRemoveComplete), ref volume);
                return result > 0 || LogWin32Error("BroadcastSystemMessage");
            });
            return result;
        }
    }
}
