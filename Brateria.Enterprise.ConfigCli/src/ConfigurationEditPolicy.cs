/*
 * Decides whether generic config tooling may change a property by checking its declared metadata
 * against what the owning object actually writes when saved to XML. For Auto persistence, Resolve
 * saves the owner once per instance and collects the element and attribute names from the root and
 * its direct child elements. The property counts as Persisted only if its name appears in that
 * set. The set is cached per owner object, so later calls on the same object reuse it.
 * EnsureCanMutate builds on Resolve and throws when a change is not allowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli;

internal static class ConfigurationEditPolicy
{
    internal static ConfigurationPropertyMetadata Resolve(object? owner, PropertyInfo property)
    {
        var metadata = ConfigurationPropertyMetadataResolver.Resolve(property);
        var persistence = metadata.Persistence;

        // Explicit persistence from metadata is kept as is; Auto stays Auto when the owner is null
        // or its serialized names are unknown.
        if (persistence == ConfigurationPersistence.Auto
            && owner is not null
            && TryGetPersistedNames(owner, out var names))
        {
            persistence = names.Contains(property.Name)
                ? ConfigurationPersistence.Persisted
                : ConfigurationPersistence.Runtime;
        }

        // A runtime-only property is never editable, even when its metadata says it is.
        var editable = metadata.Editable && persistence != ConfigurationPersistence.Runtime;
        return metadata with
        {
            Persistence = persistence,
            Editable = editable
        };
    }

    /// <summary>
    /// Checks run in order: identity, then runtime-only, then editable or setter, so an identity
    /// field always reports the identity error. Passing false for requiresSetter skips the CanWrite
    /// check.
    /// </summary>
    internal static void EnsureCanMutate(object? owner, PropertyInfo property, bool requiresSetter)
    {
        var metadata = Resolve(owner, property);
        if (metadata.Identity)
            throw new InvalidOperationException($"Property '{property.Name}' is an identity field. Use an explicit identity-aware operation instead of set.");

        if (metadata.Persistence == ConfigurationPersistence.Runtime)
            throw new InvalidOperationException($"Property '{property.Name}' is runtime-only and is not stored in the .ocf configuration.");

        if (!metadata.Editable || (requiresSetter && !property.CanWrite))
            throw new InvalidOperationException($"Property '{property.Name}' is not editable by generic config tooling.");
    }

    /// <summary>
    /// Keyed by object reference with weak keys, so an entry goes away once its owner is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PersistedNameSet> PersistedNames = new();

    private static bool TryGetPersistedNames(
        object owner,
        out IReadOnlySet<string> names)
    {
        var cached = PersistedNames.GetValue(owner, CreatePersistedNameSet);
        names = cached.Names;
        return cached.Known;
    }

    private sealed record PersistedNameSet(bool Known, IReadOnlySet<string> Names)
    {
        /// <summary>
        /// Uses the same case-insensitive comparer as the collected sets.
        /// </summary>
        public static PersistedNameSet Unknown { get; } = new(false, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any exception during serialization yields Unknown, which leaves Auto persistence unresolved
    /// instead of making Resolve throw.
    /// </summary>
    private static PersistedNameSet CreatePersistedNameSet(object owner)
    {
        try
        {
            var root = Serialize(owner);
            if (root is null)
                return PersistedNameSet.Unknown;

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectNames(root, names);
            return new PersistedNameSet(true, names);
        }
        catch
        {
            return PersistedNameSet.Unknown;
        }
    }

    private static XmlNode? Serialize(object owner)
    {
        var document = new XmlDocument();
        // CoreSettings writes a header and a body into the document, and the document element is
        // the root. The version string is used only when the assembly reports no version.
        if (owner is CoreSettings core)
        {
            var version = typeof(CoreSettings).Assembly.GetName().Version?.ToString() ?? "6.0.0.0";
            core.SaveHeaderToXml(document, version);
            core.SaveToXml(document);
            return document.DocumentElement;
        }

        if (owner is ISettingsObject settings)
            return settings.SaveToXml(document);

        // Other types qualify if they have a public instance SaveToXml(XmlDocument) whose return
        // type is an XmlNode type.
        var method = owner.GetType().GetMethod("SaveToXml", BindingFlags.Instance | BindingFlags.Public, null, [typeof(XmlDocument)], null);
        if (method is null || !typeof(XmlNode).IsAssignableFrom(method.ReturnType))
            return null;

        return method.Invoke(owner, [document]) as XmlNode;
    }

    /// <summary>
    /// Goes only one level deep. For example, a root Settings with attribute Mode and child element
    /// Port yields Settings, Mode and Port, but no names from Port's children.
    /// </summary>
    private static void CollectNames(XmlNode node, ISet<string> names)
    {
        AddNodeNames(node, names);
        foreach (XmlNode child in node.ChildNodes)
        {
            if (child.NodeType == XmlNodeType.Element)
                AddNodeNames(child, names);
        }
    }

    private static void AddNodeNames(XmlNode node, ISet<string> names)
    {
        // The node's own name is added as well, so a property named like the root element also
        // counts as persisted.
        names.Add(node.Name);
        if (node.Attributes is null)
            return;

        foreach (XmlAttribute attribute in node.Attributes)
            names.Add(attribute.Name);
    }
}
