/*
 * Stored record of an imported object, with its name, user, size, dates, mail headers and links to
 * its active service, processes, stats processes and attachments. UniqueUri, To, Subject and
 * ParentFolder trim over-long input in their setters to the length their StringLength attribute
 * allows, so such values pass validation. Name, UserName and From are only annotated and are not
 * shortened. The constructor creates empty Processes and Attachments sets, but StatsProcesses
 * stays null until it is assigned or loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class ImportedObject
    {
        private string _uniqueUri;
        private string _to;
        private string _subject;
        private string _parentFolder;
        public int Id { get; set; }
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string Name { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string UserName { get; set; }
        public long Size { get; set; }
        public DateTime? DateReceived { get; set; }

        /// <summary>
        /// Non-empty values of 1000 characters or more are cut to their first 1000, so a
        /// 1200-character URI keeps characters 0 to 999; null and empty values are stored as given.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string UniqueUri
        {
            get { return _uniqueUri; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _uniqueUri = (value.Length >= 1000)
                        ? value.Substring(0, 1000)
                        : value;
                }
                else
                {
                    _uniqueUri = value;
                }
            }
        }
        public DateTime? DateLastModified { get; set; }
        public ImportObjectTypes ObjectType { get; set; }
        public DateTime? LastAccessed { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string From { get; set; }

        /// <summary>
        /// Same trimming with a limit of 500: a 650-character recipient list is stored as its first
        /// 500 characters.
        /// </summary>
        [StringLength(500, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 500 characters")]
        public string To
        {
            get { return _to; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _to = (value.Length >= 500)
                        ? value.Substring(0, 500)
                        : value;
                }
                else
                {
                    _to = value;
                }
            }
        }

        /// <summary>
        /// Trimmed to 1000 characters in the same way as UniqueUri.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string Subject
        {
            get { return _subject; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _subject = (value.Length >= 1000)
                        ? value.Substring(0, 1000)
                        : value;
                }
                else
                {
                    _subject = value;
                }
            }
        }

        /// <summary>
        /// Also capped at 1000 characters; null stays null and empty stays empty.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ParentFolder
        {
            get { return _parentFolder; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _parentFolder = (value.Length >= 1000)
                        ? value.Substring(0, 1000)
                        : value;
                }
                else
                {
                    _parentFolder = value;
                }
            }
        }

        /// <summary>
        /// Marked for optimistic concurrency, so its stored value is compared on update, and a
        /// change by another writer since the read makes the save fail.
        /// </summary>
        [ConcurrencyCheck]
        public int? ActiveServiceId { get; set; }


        public ImportedObject()
        {
            Processes = new HashSet<Process>();
            Attachments = new HashSet<Attachments>();
        }

        public virtual Services ActiveService { get; set; }
        public virtual ICollection<Process> Processes { get; set; }
        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
        public virtual ICollection<Attachments> Attachments { get; set; }
    }
}
