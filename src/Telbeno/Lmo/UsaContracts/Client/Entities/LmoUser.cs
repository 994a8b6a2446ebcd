using System;
using System.Runtime.Serialization;

namespace Telbeno.Lmo.UsaContracts.Client.Entities
{
    /// <summary>
    /// A user of the storage area.
    /// </summary>
    [DataContract]
    public class LmoUser
    {
        [DataMember]
        public string UserID { get; set; }

        [DataMember]
        public string UserName { get; set; }
    }
}
