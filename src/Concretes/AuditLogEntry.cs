/*
 * One audited change: where it sits in the object graph, its old and new values, and the state
 * snapshot taken before it.
 */
using System;

namespace ApexZDriver.v200.Concretes
{
    public class AuditLogEntry
    {
        public string Identifier { get; set; }
        public object Parent { get; set; }
        public object Object { get; set; }
        public string PropertyName { get; set; }
        public object Before { get; set; }
        public object After { get; set; }
        public bool IsCollectionModified { get; set; }
        /// <summary>
        /// For collection edits, -1 marks no position: an add has no before index and a removal has
        /// no after index.
        /// </summary>
        public int CollectionIndexBefore { get; set; }
        public int CollectionIndexAfter { get; set; }
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public object DataSnapshotBefore { get; set; }
    }
}
