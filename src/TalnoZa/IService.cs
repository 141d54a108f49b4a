/*
 * Declares a WCF service contract through which clients request ramdisk, symbolic-link and sync
 * operations. Most operations return a bool and take an auth string last, while getLastError,
 * lastProcessed, checkAlive and GetDataUsingDataContract take no auth.
 */
using System.ServiceModel;
namespace TalnoZa
{
    /// <summary>
    /// SyncType has a single member, ByArchive, set explicitly to 0, which is also the enum's
    /// default value.
    /// </summary>
    public enum SyncType
    {
        ByArchive = 0
    }
    /// <summary>
    /// Only members marked OperationContract are exposed, and operation names default to method
    /// names, so renaming one changes what clients call.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        string getLastError();
        [OperationContract]
        bool formatDalrovex(char driveLetter, string label, string auth);
        [OperationContract]
        bool removeRamdisk(string mountpoint, string auth);
        [OperationContract]
        bool createSymLink(string symLinkLocation, string symLinkTarget, uint flags, string auth);
        [OperationContract]
        bool revertSymlink(string path, bool isFolder, string auth);
        [OperationContract]
        bool deleteSymlink(string path, bool isFolder, string auth);
        [OperationContract]
        bool cleanupFolder(string path, string auth);
        [OperationContract]
        bool revertSymLinks(string auth);
        [OperationContract]
        bool registerSyncData(SyncData sync, string auth);
        [OperationContract]
        bool unregisterSyncData(SyncData sync, string auth);
        [OperationContract]
        bool unregisterAllSyncData(string auth);
        [OperationContract]
        bool StopSync(string auth);
        [OperationContract]
        bool StartSync(string auth);
        [OperationContract]
        DriveInfo[] getAllRamDisks(string auth);
        [OperationContract]
        string[] lastProcessed();
        [OperationContract]
        void RemoveSyncAndSymlinkData(string auth);
        [OperationContract]
        bool checkAlive();
        [OperationContract]
        bool loadDriver(string auth);
        /// <summary>
        /// Returns an int rather than the bool that most operations here return.
        /// </summary>
        [OperationContract]
        int MessageDriveRemoved(char driveLetter, string auth);
        [OperationContract]
        CompositeType GetDataUsingDataContract(CompositeType composite);
    }

}
