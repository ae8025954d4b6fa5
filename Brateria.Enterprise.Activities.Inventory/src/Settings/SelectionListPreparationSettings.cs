/*
 * Holds the settings of a selection-list preparation inventory action and the publication options
 * derived from them. The settings class writes its fields to XML and reads them back, validates
 * them, and finds its validation profile either from a stored copy or through a static event keyed
 * by ProfileId. StoreItems keeps the resolved profile with the settings as a child component, and
 * UnStoreItems releases it so lookup returns to the event. PublicationOptions packs IncludeOcr,
 * KeepPdf and PageRange into a record that normalizes the range, hashes it into fingerprints and
 * turns it into page numbers.
 */
namespace Brateria.Enterprise.Activities.Inventory.Settings
{
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Xml;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;
    using Brateria.Enterprise.Activities.Validation.Settings;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Interfaces;

    [Serializable]
    public sealed class SelectionListPreparationSettings : InventoryActionSettings
    {
        /// <summary>
        /// With no subscriber and no stored profile, Profile is null and Validate reports that no
        /// profile is selected; with several subscribers, the last handler's return value is used.
        /// </summary>
        public static event Func<Guid, SelectionListValidationSettings?>? GetProfile;
        public Guid ProfileId { get; set; } = Guid.Empty;
        public bool IncludeOcr { get; set; }
        /// <summary>
        /// Built anew on each access, so it always matches the current properties; it is derived,
        /// so it is not serialized.
        /// </summary>
        [JsonIgnore]
        public SelectionListPublicationOptions PublicationOptions => new SelectionListPublicationOptions(IncludeOcr, KeepPdf, PageRange);
        public SelectionListValidationSettings? StoredProfile { get; set; }

        /// <summary>
        /// A stored copy takes precedence over the live lookup by ProfileId.
        /// </summary>
        [JsonIgnore]
        public SelectionListValidationSettings? Profile => StoredProfile ?? GetProfile?.Invoke(ProfileId);

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The base class writes its own content first, and the elements below are appended to
            // the root it returns.
            var root = base.SaveToXml(xml);

            // Booleans are written as "True" or "False", which bool.Parse accepts when loading;
            // elements are read back by name, so their order does not matter.
            foreach (var (name, value) in new[] {
                (nameof(ProfileId), ProfileId.ToString()),
                (nameof(ArtifactRoot), ArtifactRoot),
                (nameof(SourceRevisionField), SourceRevisionField),
                (nameof(IncludeOcr), IncludeOcr.ToString()),
                (nameof(KeepPdf), KeepPdf.ToString()),
                (nameof(PageRange), PageRange)})
            {
                var element = xml.CreateElement(name);
                element.InnerText = value;
                root.AppendChild(element);
            }

            return root;
        }

        public override InventoryActionSettings LoadFromXml(XmlNode root, bool optional)
        {
            ProfileId = SettingsLoader.LoadGuid(root, nameof(ProfileId), true);
            ArtifactRoot = SettingsLoader.LoadString(root, nameof(ArtifactRoot), true);
            // Missing elements fall back to the same defaults as the property initializers:
            // IncludeOcr false, KeepPdf true, PageRange "1-2". A value that is not a boolean makes
            // bool.Parse throw.
            SourceRevisionField = root[nameof(SourceRevisionField)]?.InnerText ?? "SourceRevision";
            var ocr = root[nameof(IncludeOcr)]; IncludeOcr = ocr != null && bool.Parse(ocr.InnerText);
            var keep = root[nameof(KeepPdf)]; KeepPdf = keep == null || bool.Parse(keep.InnerText);
            PageRange = root[nameof(PageRange)]?.InnerText ?? "1-2";
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var result = new List<ValidateResult>();
            var profile = Profile;
            // A default profile counts as not selected.
            if (profile == null || profile.IsDefault)
                result.Add(new ValidateResult("Select an existing SelectionListValidation profile."));
            // "C:\data" passes, while "data" or "\data" fails because they are relative.
            if (string.IsNullOrWhiteSpace(ArtifactRoot) || !Path.IsPathFullyQualified(ArtifactRoot))
                result.Add(new ValidateResult("Select an absolute durable artifact folder outside process working folders."));
            // Range errors become validation messages; only InvalidDataException is caught here.
            try { PublicationOptions.Validate(); } catch (InvalidDataException e) { result.Add(new ValidateResult(e.Message)); }
            return result;
        }

        public override void StoreItems()
        {
            // Profile is read before the assignment, so an already stored profile is kept.
            StoredProfile = Profile;
            StoredProfile?.StoreItems();
        }

        public override void UnStoreItems()
        {
            StoredProfile?.UnStoreItems();
            StoredProfile = null;
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // A profile referenced only by ProfileId is not yielded.
            if (StoredProfile != null)
                yield return StoredProfile;
        }

        public override bool HasComponentId(Guid id)
        {
            return ProfileId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (ProfileId == oldId)
                ProfileId = newId;
        }

        public string ArtifactRoot { get; set; } = "";
        public string SourceRevisionField { get; set; } = "SourceRevision";
        public bool KeepPdf { get; set; } = true;
        public string PageRange { get; set; } = "1-2";
    }

    public sealed record SelectionListPublicationOptions(
        bool IncludeOcr = false,
        bool KeepPdf = true,
        string PageRange = "1-2")
    {
        /// <summary>
        /// For example, " 1 - n ; 3 " becomes "1-N;3".
        /// </summary>
        public string NormalizedRange => Regex.Replace(PageRange ?? "", @"\s+", "").ToUpperInvariant();
        /// <summary>
        /// Any change to an option or to the format text changes the hash, so stored fingerprints
        /// match only while these strings stay the same.
        /// </summary>
        public string LegacyFingerprint => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes($"publication-v1/{IncludeOcr}/{KeepPdf}/{NormalizedRange}")));
        public string Fingerprint => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes($"publication-v2/selection-list-document-v1/{(KeepPdf ? "claim-cache" : "publication")}/abbyy-color-low-v1/{IncludeOcr}/{KeepPdf}/{NormalizedRange}")));

        public void Validate()
        {
            // Items are separated by ';' and are either a single page or a from-to pair. Each
            // endpoint is a number from 1 to 999999 with no leading zero, N, or (N-k).
            if (!Regex.IsMatch(NormalizedRange, @"^(?:[1-9][0-9]{0,5}|N|\(N-[0-9]{1,6}\))(?:-(?:[1-9][0-9]{0,5}|N|\(N-[0-9]{1,6}\)))?(?:;(?:[1-9][0-9]{0,5}|N|\(N-[0-9]{1,6}\))(?:-(?:[1-9][0-9]{0,5}|N|\(N-[0-9]{1,6}\)))?)*$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
                throw new InvalidDataException("Invalid page range. Use for example 1-2, 1-N or 1-2;N.");
            foreach (var item in NormalizedRange.Split(';'))
            {
                var parts = item.Split('-');
                // Only pairs with two numeric endpoints are compared, so "3-1" is rejected.
                // "(N-2)-1" splits into more than two parts and is not checked.
                if (parts.Length == 2 && int.TryParse(parts[0], out var from) && int.TryParse(parts[1], out var to) && from > to)
                    throw new InvalidDataException("A page range must run from a lower to a higher page number.");
            }
        }

        public List<int> ResolvePages(int pageCount)
        {
            Validate();
            var pages = Common.ProcessPagesGenerator.GenerateProcessPages(NormalizedRange, pageCount, 1);
            // If the generated list is empty or holds any page outside 1..pageCount, the range is
            // rejected; for example, a list containing 2 fails for a one-page document.
            if (pages.Count == 0 || pages.Any(p => p < 1 || p > pageCount))
                throw new InvalidDataException("The configured page range does not select any available document pages.");
            return pages;
        }
    }

    [Serializable]
    public sealed class SelectionListResultSettings : InventoryActionSettings { }
}
