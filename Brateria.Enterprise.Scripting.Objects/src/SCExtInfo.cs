/*
 * Exposes the fields of an ExtInfo record to scripts as read-only properties. Every getter reads
 * through the internal Info field, so Info must be assigned by code in this assembly before any
 * property is read. Nullable values pass through as they are, so a null in the record reaches the
 * script as null.
 */
using System;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCExtInfo
    {
        /// <summary>
        /// No constructor sets this; it stays null until assigned from inside the assembly.
        /// </summary>
        internal ExtInfo Info;

        public Guid DocumentId { get { return Info.DocumentId; } }
        public Int32 DocIndex { get { return Info.DocIndex; } }
        public Int32 ProcessId { get { return Info.ProcessId; } }
       
        public DateTime DateReceived { get { return Info.DateReceived; } }
        public String Hash { get { return Info.Hash; } } 
        public String ParentId { get { return Info.ParentId; } } 
        public String FileName { get { return Info.FileName; } } 
        public Int32? DuplicatesCount { get { return Info.DuplicatesCount; } } 
        public Guid? OrgDocumentId { get { return Info.OrgDocumentId; } } 
       
        public Boolean? Clean { get { return Info.Clean; } } 
        public Boolean? SpecificDesc { get { return Info.SpecificDesc; } } 
        public Boolean? Ignored { get { return Info.Ignored; } } 
        public Boolean? Deleted { get { return Info.Deleted; } } 
       
        public String UserFileName { get { return Info.UserFileName; } } 
        public String Note { get { return Info.Note; } } 
      
        public Int32? PageCount1 { get { return Info.PageCount1; } } 
        public Int32? PageCount2 { get { return Info.PageCount2; } } 
        public String RemovalGrounds { get { return Info.RemovalGrounds; } } 
        public String ValUsers { get { return Info.ValUsers; } } 
    }
}
