/*
 * Defines a locator and a locator field that carry only identity data and implement the locator
 * interfaces without real behavior. Any member that would read configuration, run extraction,
 * validate, migrate or touch XML throws a NotSupportedException built by Unavailable. Copy-paste
 * hooks do nothing, and id checks compare only the object's own Id. The throwing properties carry
 * Newtonsoft.Json's JsonIgnore, so serializing an instance with that library skips them instead of
 * hitting the exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Publication provenance for a locator. It preserves identity and source path metadata
    /// without carrying executable extraction behavior.
    /// </summary>
    public sealed class PublishedLocator : ILocator
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public LocatorTypes Type { get; set; }
        /// <summary>
        /// Read-only mirror of Type, so changing Type also changes LocatorType.
        /// </summary>
        public LocatorTypes LocatorType => Type;
        public string Description { get; set; }
        public Guid ProjectId { get; set; }

        /// <summary>
        /// Builds the exception without throwing it, so each member can write throw Unavailable();
        /// the message names the locator and its Id.
        /// </summary>
        public NotSupportedException Unavailable() =>
            new NotSupportedException($"Locator '{Name}' ({Id}) is publication provenance only. Use document extraction results; locator configuration and execution require the workflow.");

        [Newtonsoft.Json.JsonIgnore]
        public string RecogProfileName { get => throw Unavailable(); }

        [Newtonsoft.Json.JsonIgnore]
        public Region Region { get => throw Unavailable(); set => throw Unavailable(); }

        [Newtonsoft.Json.JsonIgnore]
        public List<IAlternative> StoredAlternatives { get => throw Unavailable(); set => throw Unavailable(); }

        [Newtonsoft.Json.JsonIgnore]
        public List<IExtractionPattern> Patterns { get => throw Unavailable(); set => throw Unavailable(); }

        [Newtonsoft.Json.JsonIgnore]
        public List<IExtractionPattern> ExcludePatterns { get => throw Unavailable(); set => throw Unavailable(); }

        /// <summary>
        /// Throws for any arguments before doing any work, so no extraction runs and no list is
        /// returned.
        /// </summary>
        public List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            throw Unavailable();
        }

        public List<ValidateResult> Validate() => throw Unavailable();
        public void Migrate(ConfigMigration migration) => throw Unavailable();
        public System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml) => throw Unavailable();
        public ISettingsObject LoadFromXml(System.Xml.XmlNode node, bool optional) => throw Unavailable();

        /// <summary>
        /// There is no stored state beyond the identity properties, so store, unstore and update
        /// from stored are empty.
        /// </summary>
        public void StoreItems() { }
        public void UnStoreItems() { }
        public void UpdateFromStored(RulePasteLogic logic) { }
        /// <summary>
        /// Reports no children, so a walk over component trees stops at this object.
        /// </summary>
        public IEnumerable<IItemsCopyPaste> GetChildComponents() => Array.Empty<IItemsCopyPaste>();
        public bool HasComponentId(Guid id) => Id == id;
        /// <summary>
        /// Replaces the Id only when it equals oldId; for example, Id A with (A, B) becomes B,
        /// while (C, B) leaves A.
        /// </summary>
        public void ReplaceComponentId(Guid oldId, Guid newId) { if (Id == oldId) Id = newId; }
    }

    public sealed class PublishedLocatorField : ILocatorField
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Always reports no problems and ignores parentIds.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds) => new List<ValidateResult>();
        public void StoreItems() { }
        public void UnStoreItems() { }
        public void UpdateFromStored(RulePasteLogic logic) { }
        public IEnumerable<IItemsCopyPaste> GetChildComponents() => Array.Empty<IItemsCopyPaste>();
        public bool HasComponentId(Guid id) => Id == id;
        public void ReplaceComponentId(Guid oldId, Guid newId) { if (Id == oldId) Id = newId; }
    }
}
