using System.Runtime.Serialization;
namespace TalnoZa
{
    /// <summary>
    /// A folder or file on the RAM disk (driveDirectory) whose changes are copied back to
    /// originalDirectory.
    /// </summary>
    [DataContract]
    public class SyncData
    {
        [DataMember]
        public string driveDirectory;
        [DataMember]
        public string originalDirectory;
    }
}
