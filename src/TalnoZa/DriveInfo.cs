using System.Runtime.Serialization;
namespace TalnoZa
{
    /// <summary>
    /// A RAM disk as the contract carries it; System.IO.DriveInfo is not serializable everywhere.
    /// </summary>
    [DataContract]
    public class DriveInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string VolumeLabel { get; set; }
        [DataMember]
        public long TotalSize { get; set; }
    }
}
