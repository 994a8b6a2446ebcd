/*
 * Data contract for a note: its ID, time, body, the author's UserID and the PinID of the pinned
 * item it belongs to.
 */
using System;
using System.Runtime.Serialization;

namespace Telbeno.Lmo.UsaContracts.Client.Entities
{
    /// <summary>
    /// A user's note on a pinned item.
    /// </summary>
    [DataContract]
    public class LmoNote
    {
        [DataMember]
        public string NoteID { get; set; }

        [DataMember]
        public DateTime NoteDateTime { get; set; }

        [DataMember]
        public string NoteBody { get; set; }

        [DataMember]
        public string UserID { get; set; }

        [DataMember]
        public string PinID { get; set; }
    }
}
