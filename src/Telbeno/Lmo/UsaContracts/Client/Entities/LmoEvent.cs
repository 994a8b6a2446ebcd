/*
 * Data contract for one event: its ID and the ParentEventID that links it into a chain, its time,
 * user and document, an action with a parameter and type, and citation, signal, tag, text, pin and
 * note fields. It also carries an IsDeleted flag. Every member is sent as a string except the time
 * and the flag.
 */
using System;
using System.Runtime.Serialization;

namespace Telbeno.Lmo.UsaContracts.Client.Entities
{
    /// <summary>
    /// An event recorded for a user's document.
    /// </summary>
    [DataContract]
    public class LmoEvent
    {
        [DataMember]
        public string EventID { get; set; }

        [DataMember]
        public string ParentEventID { get; set; }

        [DataMember]
        public DateTime EventDateTime { get; set; }

        [DataMember]
        public string EventUser { get; set; }

        [DataMember]
        public string EventDocument { get; set; }

        [DataMember]
        public string EventAction { get; set; }

        [DataMember]
        public string EventActionParameter { get; set; }

        [DataMember]
        public string EventActionParameterType { get; set; }

        [DataMember]
        public string EventCitation { get; set; }

        [DataMember]
        public string EventCitationCaption { get; set; }

        [DataMember]
        public string EventCitationUrl { get; set; }

        [DataMember]
        public string EventSignal { get; set; }

        [DataMember]
        public string EventTag { get; set; }

        [DataMember]
        public string EventText { get; set; }

        [DataMember]
        public string EventPin { get; set; }

        [DataMember]
        public string EventNote { get; set; }

        [DataMember]
        public string EventSignalID { get; set; }

        [DataMember]
        public string EventShepSignalUrl { get; set; }

        /// <summary>
        /// UpdateEvent sets this flag. Per the tests, GetActiveEvents leaves out events marked
        /// true, while GetEvents still lists them.
        /// </summary>
        [DataMember]
        public bool IsDeleted { get; set; }
    }
}
