/*
 * Data contract for a pinned item: its ID, title, three Uri addresses, description, pin time, raw
 * and search text, operation, citation and signal, the pinning user and document, and a preview
 * and time of its note. It also carries a trail and an event ID that tie the pin to an event
 * chain. Because the three addresses are typed Uri, a client must send well-formed URIs rather
 * than arbitrary text.
 */
using System;
using System.Runtime.Serialization;

namespace Telbeno.Lmo.UsaContracts.Client.Entities
{
    /// <summary>
    /// An item pinned to a document.
    /// </summary>
    [DataContract]
    public class LmoPinnedItem
    {
        [DataMember]
        public string PinID { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public Uri URL { get; set; }

        [DataMember]
        public Uri DeliveryURL { get; set; }

        [DataMember]
        public Uri EmbedURL { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public DateTime PinDateTime { get; set; }

        [DataMember]
        public string RawText { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string SearchText { get; set; }

        [DataMember]
        public string PinCitation { get; set; }

        [DataMember]
        public string PinSignal { get; set; }

        [DataMember]
        public string PinUser { get; set; }

        [DataMember]
        public string PinDocument { get; set; }

        [DataMember]
        public string PinNotePreview { get; set; }

        [DataMember]
        public DateTime PinNoteDateTime { get; set; }

        /// <summary>
        /// The tests expect a trail such as "search words &gt; Smith and Jones " (with a trailing
        /// space), built from events earlier in the chain that ends at PinEvent.
        /// </summary>
        [DataMember]
        public string PinTrail { get; set; }

        /// <summary>
        /// This is the ID of the event that named this pin when InsertEvents recorded it; r4 in the
        /// tests.
        /// </summary>
        [DataMember]
        public string PinEvent { get; set; }

        [DataMember]
        public string PinCitationCaption { get; set; }

        [DataMember]
        public string PinCitationUrl { get; set; }

        [DataMember]
        public string PinShepSignalUrl { get; set; }
    }
}
