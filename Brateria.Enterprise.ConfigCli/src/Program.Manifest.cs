/*
 * Applies edits to a loaded CoreSettings graph. The edits come either from a single selection-list
 * sync command or from a JSON manifest of ordered operations. ApplyManifestCommand parses and
 * checks the manifest, then passes each operation in turn to ApplyManifestOperation, which
 * normalizes the op name and dispatches to one handler per operation kind. All handlers share one
 * alias dictionary, so later operations can name objects created earlier, and create adds script
 * templates that are de-duplicated and materialized once at the end. Each handler returns an
 * anonymous result object; the results are saved and emitted together, and any exception is
 * reported through EmitError with code 3 instead of SaveAndEmit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ActivityTypes = Brateria.Enterprise.Common.ActivityTypes;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Configuration;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using CoreActivityContainer = Brateria.Enterprise.Core.Settings.ActivityContainer;

namespace Brateria.Enterprise.ConfigCli
{
    public static partial class Program
    {
        /// <summary>
        /// Finds the locator and the classification profile by selector, points the locator at
        /// catalogPath, loads the catalog, and synchronizes document types from it. On success it
        /// saves and emits a summary of the sync result. Any exception, including a selector that
        /// resolves to the wrong type, becomes an EmitError with code 3 reported against
        /// catalogPath.
        /// </summary>
        private static int SyncSelectionListCommand(CoreSettings settings, string outPath, string locatorSelector, string profileSelector, string catalogPath)
        {
            try
            {
                // The `as` cast followed by a throw turns a selector that matches some other kind
                // of object into a clear ArgumentException instead of a null reference later on.
                SelectionListLocator locator = ConfigObjectGraph.Find(settings, locatorSelector).Value as SelectionListLocator
                                               ?? throw new ArgumentException($"Selector '{locatorSelector}' is not a SelectionListLocator.");
                ClassificationSettings settingsProfile = ConfigObjectGraph.Find(settings, profileSelector).Value as ClassificationSettings
                                                       ?? throw new ArgumentException($"Selector '{profileSelector}' is not a ClassificationSettings profile.");
                // The locator keeps the path exactly as given. Only the load below uses the
                // resolved form.
                locator.CatalogPath = catalogPath;
                // The project-resolved path is used when ResolveProjectPath returns one; otherwise
                // the raw catalogPath is loaded as is.
                SelectionListCatalogSnapshot snapshot = SelectionListCatalogLoader.Load(locator.ResolveProjectPath(catalogPath) ?? catalogPath);
                SelectionListDocumentTypeSyncResult result = SelectionListDocumentTypeSynchronizer.Synchronize(settingsProfile, locator, snapshot.Catalog);
                // The summary mirrors the fields of the sync result, together with the ids of the
                // locator, profile and catalog, so the caller can see what changed.
                return SaveAndEmit(settings, "sync-selectionlist", _currentSourcePath, outPath, new
                {
                    locatorId = locator.Id,
                    classificationProfileId = settingsProfile.Id,
                    catalogId = snapshot.Catalog.CatalogId,
                    catalogVersion = snapshot.Catalog.CatalogVersion,
                    rootDocumentTypeId = result.RootDocumentTypeId,
                    rootCreated = result.RootCreated,
                    createdProcessCount = result.CreatedProcessCount,
                    updatedProcessCount = result.UpdatedProcessCount,
                    retainedDocumentTypeNames = result.RetainedDocumentTypeNames
                }, null, true);
            }
            catch (Exception ex) { return EmitError(catalogPath, ex.Message, ex.GetType().Name, 3); }
        }

        /// <summary>
        /// Runs a version-1 manifest against settings and then saves everything with a single
        /// SaveAndEmit call. The first operation that fails aborts the loop, so SaveAndEmit is
        /// never reached in that case and the error is emitted instead.
        /// </summary>
        private static int ApplyManifestCommand(CoreSettings settings, string outPath, string manifestPath)
        {
            // This check sits outside the try, so a missing file is reported with a null exception
            // type name rather than the name of a thrown exception.
            if (!File.Exists(manifestPath)) return EmitError(manifestPath, $"Manifest not found: {manifestPath}", null, 3);
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                // The document above is parsed with trailing commas allowed and JSON comments
                // skipped. It is disposed when the method exits, so elements taken from root are
                // only used inside this try.
                JsonElement root = document.RootElement;
                // A manifest without "version" is treated as version 1. A version that is not a
                // JSON integer, such as "1" written as a string, makes GetInt32 throw, and the
                // outer catch reports it.
                int version = root.TryGetProperty("version", out JsonElement versionElement) ? versionElement.GetInt32() : 1;
                if (version != 1) return EmitError(manifestPath, $"Unsupported manifest version {version}; expected 1.", null, 3);
                // "operations" must be a JSON array. An empty array is accepted: it applies
                // nothing and still saves with operationCount 0.
                if (!root.TryGetProperty("operations", out JsonElement operations) || operations.ValueKind != JsonValueKind.Array)
                    return EmitError(manifestPath, "Manifest must contain an 'operations' array.", null, 3);
                // Alias names are compared case-insensitively, so "Invoice" and "invoice" are the
                // same alias. Handlers fill this dictionary through RegisterManifestAlias and read
                // it through ResolveManifestSelector.
                var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var results = new List<object>();
                // Only create adds to this list. The templates are collected across all operations
                // and processed once after the loop.
                var scriptTemplates = new List<ConfigurationScriptTemplate>();
                // The zero-based position of the current operation, used only in the failure
                // message.
                int index = 0;
                foreach (JsonElement operation in operations.EnumerateArray())
                {
                    // Wrapping the exception adds the position and op name, giving messages such
                    // as "Manifest operation 2 (set) failed: ...". GetOptionalString is used here
                    // so that a missing "op" does not throw a second time while the message is
                    // being built.
                    try { results.Add(ApplyManifestOperation(settings, operation, aliases, scriptTemplates)); }
                    catch (Exception inner) { throw new InvalidOperationException($"Manifest operation {index} ({GetOptionalString(operation, "op") ?? "<missing op>"}) failed: {inner.Message}", inner); }
                    index++;
                }
                // Distinct drops templates that are equal under their type's default equality
                // before each one is materialized for the output.
                object[] templates = scriptTemplates.Distinct().Select(MaterializeScriptTemplate).ToArray();
                return SaveAndEmit(settings, "apply", _currentSourcePath, outPath, new
                {
                    manifest = Path.GetFullPath(manifestPath),
                    manifestVersion = version,
                    operationCount = results.Count,
                    aliases,
                    operations = results,
                    scriptTemplates = templates
                }, null, true);
            }
            catch (Exception ex) { return EmitError(manifestPath, ex.Message, ex.GetType().Name, 3); }
        }

        /// <summary>
        /// Routes one manifest operation to its handler and returns that handler's result object.
        /// </summary>
        private static object ApplyManifestOperation(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases, ICollection<ConfigurationScriptTemplate> scriptTemplates)
        {
            // Names are trimmed, lower-cased with the invariant culture, and have underscores
            // turned into dashes, so "Set_Null", " set-null " and "SET-NULL" all select set-null.
            string op = GetRequiredString(operation, "op").Trim().ToLowerInvariant().Replace("_", "-");
            switch (op)
            {
                case "set": return ApplyManifestSet(settings, operation, aliases, setNull: false);
                case "set-null": return ApplyManifestSet(settings, operation, aliases, setNull: true);
                case "create": return ApplyManifestCreate(settings, operation, aliases, scriptTemplates);
                case "clone-profile": return ApplyManifestCloneProfile(operation, aliases);
                case "add-activity": return ApplyManifestAddActivity(operation, aliases);
                case "connect": return ApplyManifestConnect(operation, aliases);
                case "add-value": return ApplyManifestAddValue(settings, operation, aliases, insert: false);
                case "insert-value": return ApplyManifestAddValue(settings, operation, aliases, insert: true);
                case "remove-at": return ApplyManifestRemoveAt(settings, operation, aliases);
                case "move-item": return ApplyManifestMove(settings, operation, aliases);
                // "clear" and "clear-collection" are two spellings of the same operation.
                case "clear":
                case "clear-collection": return ApplyManifestClear(settings, operation, aliases);
                case "map-set": return ApplyManifestMapSet(settings, operation, aliases);
                case "map-remove": return ApplyManifestMapRemove(settings, operation, aliases);
                case "remove": return ApplyManifestRemove(settings, operation, aliases);
                case "set-workflow": return ApplyManifestSetWorkflow(operation, aliases);
                case "sync-selectionlist": return ApplyManifestSyncSelectionList(settings, operation, aliases);
                // The caller wraps this exception with the operation's index before it reaches
                // EmitError.
                default: throw new ArgumentException($"Unknown manifest operation '{op}'. See 'catalog'.");
            }
        }

        /// <summary>
        /// The manifest form of the selection-list sync. Unlike the command, "catalog" is optional
        /// here, and the result is returned for the batch instead of being saved immediately.
        /// </summary>
        private static object ApplyManifestSyncSelectionList(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string locatorSelector = ResolveManifestSelector(GetRequiredString(operation, "locator"), aliases);
            string profileSelector = ResolveManifestSelector(GetRequiredString(operation, "classificationProfile"), aliases);
            SelectionListLocator locator = ConfigObjectGraph.Find(settings, locatorSelector).Value as SelectionListLocator
                                           ?? throw new ArgumentException($"Selector '{locatorSelector}' is not a SelectionListLocator.");
            ClassificationSettings settingsProfile = ConfigObjectGraph.Find(settings, profileSelector).Value as ClassificationSettings
                                                   ?? throw new ArgumentException($"Selector '{profileSelector}' is not a ClassificationSettings profile.");
            // When the operation gives no catalog string, the locator's stored CatalogPath,
            // resolved against the project, is used instead.
            string catalogPath = GetOptionalString(operation, "catalog") ?? locator.ResolveProjectPath(locator.CatalogPath);
            // Only an explicit, non-blank "catalog" is written back to the locator. When the
            // stored path was used as the fallback, the locator's CatalogPath is left as it was.
            if (!string.IsNullOrWhiteSpace(GetOptionalString(operation, "catalog"))) locator.CatalogPath = catalogPath;
            // The load uses the same fallback as the command: the resolved path when there is one,
            // otherwise the path as given.
            SelectionListCatalogSnapshot snapshot = SelectionListCatalogLoader.Load(locator.ResolveProjectPath(catalogPath) ?? catalogPath);
            SelectionListDocumentTypeSyncResult result = SelectionListDocumentTypeSynchronizer.Synchronize(settingsProfile, locator, snapshot.Catalog);
            return new
            {
                op = "sync-selectionlist",
                locatorId = locator.Id,
                classificationProfileId = settingsProfile.Id,
                catalogId = snapshot.Catalog.CatalogId,
                catalogVersion = snapshot.Catalog.CatalogVersion,
                rootDocumentTypeId = result.RootDocumentTypeId,
                rootCreated = result.RootCreated,
                createdProcessCount = result.CreatedProcessCount,
                updatedProcessCount = result.UpdatedProcessCount,
                retainedDocumentTypeNames = result.RetainedDocumentTypeNames
            };
        }

        /// <summary>
        /// Sets one property, or one list element, found by walking path from the target object.
        /// With setNull the value becomes null after a check that null is allowed; otherwise
        /// "value" is converted to the declared type. The result reports both the old and the new
        /// value.
        /// </summary>
        private static object ApplyManifestSet(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases, bool setNull)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "target"), aliases);
            string path = GetRequiredString(operation, "path");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            (object target, PropertyInfo property, int index) = ResolvePath(entry.Value, path);
            // The third argument is true when the whole property is replaced and false when only
            // one list element is written.
            ConfigurationEditPolicy.EnsureCanMutate(target, property, index < 0);
            // Reflection needs a null instance to read or write a static property, so the owner is
            // null when the getter is static.
            object ownerInstance = property.GetMethod?.IsStatic == true ? null : target;
            // ResolvePath returns a non-negative index when the path addresses a list element; a
            // negative index means the property itself is being set.
            if (index >= 0)
            {
                if (!(property.GetValue(ownerInstance) is IList list)) throw new ArgumentException($"'{path}' is not an indexable list.");
                // The element type is chosen in this order: the list's declared element type, then
                // the runtime type of the current item, then object. Bounds on index are left to
                // the list's own indexer.
                Type elementType = ConfigObjectGraph.GetListElementType(list.GetType()) ?? list[index]?.GetType() ?? typeof(object);
                object old = list[index];
                // In the list branch, set-null checks null against the element type rather than
                // against the property type.
                object newValue = setNull ? EnsureManifestNullAllowed(elementType, path) : ConvertManifestValue(elementType, GetRequiredElement(operation, "value"), aliases);
                list[index] = newValue;
                return new { op = setNull ? "set-null" : "set", target = selector, path, oldValue = ToSafeValue(old, 3, property), newValue = ToSafeValue(newValue, 3, property) };
            }
            // The old value is read before conversion so it can be reported even when the new
            // value is the same object.
            object oldProperty = property.GetValue(ownerInstance);
            object converted = setNull ? EnsureManifestNullAllowed(property.PropertyType, path) : ConvertManifestValue(property.PropertyType, GetRequiredElement(operation, "value"), aliases);
            // Validation runs before SetValue, so a rejected value leaves the property unchanged.
            // Writes to list elements in the branch above do not go through this check.
            EnsurePropertyValueValid(target, property, converted);
            property.SetValue(ownerInstance, converted);
            return new { op = setNull ? "set-null" : "set", target = selector, path, oldValue = ToSafeValue(oldProperty, 3, property), newValue = ToSafeValue(converted, 3, property) };
        }

        /// <summary>
        /// Creates an object of the named type inside a collection of the parent, fills in its
        /// identity fields by reflection, adds it, and registers an alias for its id.
        /// </summary>
        private static object ApplyManifestCreate(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases, ICollection<ConfigurationScriptTemplate> scriptTemplates)
        {
            string parentSelector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string collection = GetRequiredString(operation, "collection");
            string typeName = GetRequiredString(operation, "type");
            string name = GetOptionalString(operation, "name");
            ConfigObjectGraph.Entry parent = ConfigObjectGraph.Find(settings, parentSelector);
            CollectionDestination destination = ResolveCollectionDestination(parent, collection);
            object item = CreateConfigObject(destination, typeName);
            // The Id lookup ignores case and looks only at public instance properties. A new Guid
            // is assigned only while the id is still Guid.Empty, so an id set by the constructor
            // is kept.
            PropertyInfo id = item.GetType().GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (id?.CanWrite == true && id.PropertyType == typeof(Guid) && id.GetValue(item) is Guid existingId && existingId == Guid.Empty)
                id.SetValue(item, Guid.NewGuid());
            // ProjectId, when the object has a writable Guid property of that name, is always
            // overwritten with the id of the loaded configuration.
            PropertyInfo projectId = item.GetType().GetProperty("ProjectId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (projectId?.CanWrite == true && projectId.PropertyType == typeof(Guid))
                projectId.SetValue(item, Global.LoadedConfigId);
            // A blank or missing name leaves whatever Name the object already has.
            if (!string.IsNullOrWhiteSpace(name))
            {
                PropertyInfo nameProperty = item.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (nameProperty?.CanWrite == true && nameProperty.PropertyType == typeof(string)) nameProperty.SetValue(item, name);
            }
            // A created profile never starts out as the default profile.
            if (item is SettingsProfile profile) profile.IsDefault = false;
            // The item is added only after its fields are set, and its id is read back afterwards
            // so the alias points at the final id. An item with no readable id registers the alias
            // with null.
            destination.Add(item);
            Guid? itemId = ConfigObjectGraph.ReadId(item);
            RegisterManifestAlias(operation, aliases, itemId);
            ConfigurationScriptTemplate scriptTemplate = GetScriptTemplate(item);
            if (scriptTemplate != null) scriptTemplates.Add(scriptTemplate);
            // "alias" echoes the operation's "as" value, which may be null.
            return new { op = "create", parent = parentSelector, collection = destination.DisplayPath, type = item.GetType().FullName, id = itemId?.ToString(), name = ConfigObjectGraph.ReadName(item), alias = GetOptionalString(operation, "as") };
        }

        /// <summary>
        /// Copies an existing settings profile into the same list it was found in and registers an
        /// alias for the copy.
        /// </summary>
        private static object ApplyManifestCloneProfile(JsonElement operation, IDictionary<string, string> aliases)
        {
            string source = ResolveManifestSelector(GetRequiredString(operation, "source"), aliases);
            // After alias resolution the selector must parse as a GUID; no other selector form is
            // accepted here.
            if (!Guid.TryParse(source, out Guid profileId)) throw new ArgumentException($"Profile selector '{source}' is not a GUID.");
            (SettingsProfile target, List<SettingsProfile> list, string collection) = FindProfileWithList(profileId);
            // The list and collection are only used after this check, once the profile has been
            // found.
            if (target == null) throw new KeyNotFoundException($"Profile {profileId} was not found.");
            // Without a "name", the copy's name is the source name with " (copy)" appended; for
            // example "Invoice" becomes "Invoice (copy)".
            string name = GetOptionalString(operation, "name") ?? $"{target.Name} (copy)";
            // BuildClone reports through remapped how many references it rewrote in the copy, and
            // that count is returned to the caller.
            SettingsProfile clone = BuildClone(target, name, out int remapped);
            list.Add(clone);
            RegisterManifestAlias(operation, aliases, clone.Id);
            return new { op = "clone-profile", source = profileId.ToString(), id = clone.Id.ToString(), name = clone.Name, collection, remappedReferences = remapped, alias = GetOptionalString(operation, "as") };
        }

        /// <summary>
        /// Appends a new activity container to a workflow and registers an alias for its id, so
        /// that connect can refer to it later in the same manifest.
        /// </summary>
        private static object ApplyManifestAddActivity(JsonElement operation, IDictionary<string, string> aliases)
        {
            string workflowSelector = ResolveManifestSelector(GetRequiredString(operation, "workflow"), aliases);
            Workflow workflow = FindWorkflow(workflowSelector) ?? throw new KeyNotFoundException($"Workflow '{workflowSelector}' was not found.");
            string typeText = GetRequiredString(operation, "type");
            // The type must parse as an ActivityTypes value and also pass the workflow-addable
            // check.
            if (!TryParseEnum(typeText, out ActivityTypes type)) throw new ArgumentException($"Unknown activity type '{typeText}'.");
            if (!IsSupportedWorkflowActivityType(type)) throw new ArgumentException($"Activity type '{type}' is internal or not addable to a workflow.");
            Guid settingsId = Guid.Empty;
            string settingsSelector = GetOptionalString(operation, "settings");
            if (!string.IsNullOrWhiteSpace(settingsSelector))
            {
                settingsSelector = ResolveManifestSelector(settingsSelector, aliases);
                // An explicit "settings" value must be a GUID after alias resolution.
                if (!Guid.TryParse(settingsSelector, out settingsId)) throw new ArgumentException($"Activity settings selector '{settingsSelector}' is not a GUID.");
            }
            else
            {
                // Without "settings", the default settings id for the type is used. If that lookup
                // throws, Guid.Empty is used instead, so the activity is still added.
                try { settingsId = ProfilesCollection.GetDefaultSettingsId(type); } catch { settingsId = Guid.Empty; }
            }
            // The new container gets a fresh id and an empty endpoint list, and its name defaults
            // to the activity type's name.
            var activity = new CoreActivityContainer
            {
                Id = Guid.NewGuid(), ActivityType = type, ActivitySettingsId = settingsId,
                Name = GetOptionalString(operation, "name") ?? type.ToString(), EndPoints = new List<WorkflowEndPoint>()
            };
            (workflow.Activities ?? (workflow.Activities = new List<IActivityContainer>())).Add(activity);
            // Registering the id here lets later operations use the alias in "from" or "to".
            RegisterManifestAlias(operation, aliases, activity.Id);
            return new { op = "add-activity", workflow = workflow.Id.ToString(), id = activity.Id.ToString(), type = type.ToString(), settingsId = settingsId.ToString(), alias = GetOptionalString(operation, "as") };
        }

        /// <summary>
        /// Points one route of the "from" activity at the "to" activity, adding an endpoint when
        /// that route has none yet.
        /// </summary>
        private static object ApplyManifestConnect(JsonElement operation, IDictionary<string, string> aliases)
        {
            string workflowSelector = ResolveManifestSelector(GetRequiredString(operation, "workflow"), aliases);
            Workflow workflow = FindWorkflow(workflowSelector) ?? throw new KeyNotFoundException($"Workflow '{workflowSelector}' was not found.");
            Guid fromId = ParseManifestGuid(operation, "from", aliases);
            Guid toId = ParseManifestGuid(operation, "to", aliases);
            // "route" is optional: when it is missing or JSON null, Guid.Empty is used. When
            // present, GetString requires it to be a JSON string.
            Guid routeId = operation.TryGetProperty("route", out JsonElement route) && route.ValueKind != JsonValueKind.Null ? ParseManifestGuidValue(route.GetString(), aliases, "route") : Guid.Empty;
            // Both activities must already be in this workflow. A workflow with no activity list
            // also fails here.
            IActivityContainer from = workflow.Activities?.FirstOrDefault(activity => activity.Id == fromId) ?? throw new KeyNotFoundException($"Activity {fromId} is not in workflow {workflow.Id}.");
            IActivityContainer to = workflow.Activities?.FirstOrDefault(activity => activity.Id == toId) ?? throw new KeyNotFoundException($"Activity {toId} is not in workflow {workflow.Id}.");
            // Each route id has at most one endpoint. Connecting A to B and then A to C with no
            // route therefore leaves one endpoint that targets C.
            WorkflowEndPoint endPoint = (from.EndPoints ?? (from.EndPoints = new List<WorkflowEndPoint>())).FirstOrDefault(value => value.RouteId == routeId);
            if (endPoint == null)
            {
                endPoint = new WorkflowEndPoint { RouteId = routeId };
                from.EndPoints.Add(endPoint);
            }
            endPoint.TargetId = toId;
            return new { op = "connect", workflow = workflow.Id.ToString(), from = fromId.ToString(), to = toId.ToString(), route = routeId.ToString() };
        }

        /// <summary>
        /// Adds a plain value to a directly indexed list, appending it or inserting it at "index".
        /// </summary>
        private static object ApplyManifestAddValue(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases, bool insert)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string collection = GetRequiredString(operation, "collection");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            CollectionDestination destination = ResolveCollectionDestination(entry, collection);
            // Destinations that are not a plain IList must be filled with create instead.
            if (!(destination.List is IList list)) throw new ArgumentException($"'{collection}' requires a create operation, not add-value.");
            // Conversion gets no alias map here, unlike set, so alias names in the value are not
            // substituted.
            object value = ConvertManifestValue(destination.ElementType, GetRequiredElement(operation, "value"), null);
            // add-value appends at position Count.
            int index = insert ? GetRequiredInt32(operation, "index") : list.Count;
            // An index equal to Count is allowed and appends; for a list of 3 items, indexes 0 to
            // 3 are valid.
            if (index < 0 || index > list.Count) throw new IndexOutOfRangeException($"Index {index} is outside 0..{list.Count}.");
            list.Insert(index, value);
            return new { op = insert ? "insert-value" : "add-value", parent = selector, collection = destination.DisplayPath, index, value = ToSafeValue(value, 4, (string)null), count = list.Count };
        }

        /// <summary>
        /// Removes the item at "index" from a directly indexed list after the removal guard agrees.
        /// </summary>
        private static object ApplyManifestRemoveAt(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string collection = GetRequiredString(operation, "collection");
            int index = GetRequiredInt32(operation, "index");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            CollectionDestination destination = ResolveCollectionDestination(entry, collection);
            if (!(destination.List is IList list)) throw new ArgumentException($"'{collection}' is not a directly indexed list.");
            // Unlike insert, the index must name an existing item: 0 to Count-1.
            if (index < 0 || index >= list.Count) throw new IndexOutOfRangeException($"Index {index} is outside the collection (count {list.Count}).");
            object removed = list[index];
            // The guard runs before RemoveAt, so a refusal leaves the list unchanged. It also
            // receives the operation element.
            EnsureManifestRemovalAllowed(removed, operation);
            list.RemoveAt(index);
            return new { op = "remove-at", parent = selector, collection = destination.DisplayPath, index, removedId = ConfigObjectGraph.ReadId(removed)?.ToString(), removedValue = ToSafeValue(removed, 3, (string)null) };
        }

        /// <summary>
        /// Moves one item within a list by removing it and inserting it again.
        /// </summary>
        private static object ApplyManifestMove(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string collection = GetRequiredString(operation, "collection");
            int from = GetRequiredInt32(operation, "from");
            int to = GetRequiredInt32(operation, "to");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            CollectionDestination destination = ResolveCollectionDestination(entry, collection);
            if (!(destination.List is IList list)) throw new ArgumentException($"'{collection}' is not a directly ordered list.");
            // Both indexes must be existing positions. "to" is the item's position in the final
            // list: moving 0 to 2 in [A,B,C,D] first gives [B,C,D], then [B,C,A,D].
            if (from < 0 || from >= list.Count || to < 0 || to >= list.Count) throw new IndexOutOfRangeException($"Move {from} -> {to} is outside the collection (count {list.Count}).");
            object item = list[from];
            list.RemoveAt(from);
            list.Insert(to, item);
            return new { op = "move-item", parent = selector, collection = destination.DisplayPath, from, to, id = ConfigObjectGraph.ReadId(item)?.ToString() };
        }

        /// <summary>
        /// Empties a collection, but only after the removal guard has accepted every item in it.
        /// </summary>
        private static object ApplyManifestClear(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string collection = GetRequiredString(operation, "collection");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            CollectionDestination destination = ResolveCollectionDestination(entry, collection);
            // Items are copied into an array first and all of them are checked before anything is
            // cleared, so one refusal leaves the whole collection intact.
            object[] items = EnumerateDestination(destination).ToArray();
            foreach (object item in items) EnsureManifestRemovalAllowed(item, operation);
            ClearDestination(destination);
            // The reported count comes from the copy; an empty collection reports 0.
            return new { op = "clear", parent = selector, collection = destination.DisplayPath, removed = items.Length };
        }

        /// <summary>
        /// Adds or overwrites one entry in a dictionary reached by path from the parent object.
        /// </summary>
        private static object ApplyManifestMapSet(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string path = GetRequiredString(operation, "path");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            // The path must resolve to something that implements the non-generic IDictionary; any
            // other value is rejected.
            IDictionary map = ResolveValue(entry.Value, path) as IDictionary ?? throw new ArgumentException($"'{path}' is not a mutable dictionary.");
            (Type keyType, Type valueType) = GetDictionaryTypes(map.GetType());
            object key = ConvertManifestValue(keyType, GetRequiredElement(operation, "key"), null);
            object value = ConvertManifestValue(valueType, GetRequiredElement(operation, "value"), null);
            // replaced is computed before the write: it is true when the key already existed, and
            // the indexer then overwrites that entry instead of adding a new one.
            bool replaced = map.Contains(key);
            map[key] = value;
            return new { op = "map-set", parent = selector, path, key = ToSafeValue(key, 2, (string)null), value = ToSafeValue(value, 3, (string)null), replaced, count = map.Count };
        }

        /// <summary>
        /// Removes one entry from a dictionary reached by path and reports the value that was
        /// removed.
        /// </summary>
        private static object ApplyManifestMapRemove(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
        {
            string selector = ResolveManifestSelector(GetRequiredString(operation, "parent"), aliases);
            string path = GetRequiredString(operation, "path");
            ConfigObjectGraph.Entry entry = ConfigObjectGraph.Find(settings, selector);
            IDictionary map = ResolveValue(entry.Value, path) as IDictionary ?? throw new ArgumentException($"'{path}' is not a mutable dictionary.");
            Type keyType = GetDictionaryTypes(map.GetType()).Item1;
            object key = ConvertManifestValue(keyType, GetRequiredElement(operation, "key"), null);
            // A missing key is an error here rather than a silent no-op.
            if (!map.Contains(key)) throw new KeyNotFoundException($"Dictionary '{path}' has no key '{key}'.");
            // The old value is read before Remove so it can be included in the result.
            object old = map[key];
            map.Remove(key);
            return new { op = "map-remove", parent = selector, path, key = ToSafeValue(key, 2, (string)null), oldValue = ToSafeValue(old, 3, (string)null), count = map.Count };
        }
    }
}
