/*
 * Data contract for a document's ID, title, sharing flag, machine name, location, type and
 * TouchPoint time. Every property is a DataMember, so all seven travel over the service, and any
 * member a message leaves out arrives as its default.
 */
using System;
using System.Runtime.Serialization;

namespace Telbeno.Lmo.UsaContracts.Client.Entities
{
    /// <summary>
    /// A document or e-mail that events and pins belong to.
    /// </summary>
    [DataContract]
    public class LmoDocument
    {
        [DataMember]
        public string DocumentID { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public bool IsShared { get; set; }

        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string DocumentType { get; set; }

        [DataMember]
        public DateTime TouchPoint { get; set; }
    }
}
