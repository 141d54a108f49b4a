/*
 * Two-value data contract that GetDataUsingDataContract returns, suffixed when BoolValue is true.
 */
using System.Runtime.Serialization;
namespace TalnoZa
{
    [DataContract]
    public class CompositeType
    {
        [DataMember]
        public bool BoolValue { get; set; }
        [DataMember]
        public string StringValue { get; set; }
    }
}
