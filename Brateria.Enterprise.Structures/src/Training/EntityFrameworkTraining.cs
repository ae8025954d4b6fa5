/*
 * Stores trained field zones in SQL through Entity Framework Core, grouped under templates matched
 * by locator id and template string, and exports or imports a project's templates as JSON. Every
 * public method opens its own context and disposes it on return, so calls share no tracked state.
 * Callers resolve a template id with FindTemplate or GetOrCreateTemplate, then read, write, mark
 * or delete fields by that id and a field Guid. ToZone and ApplyZone map between a field row and a
 * StoredFieldZone in opposite directions. TrainingStoreBootstrapper registers this store through
 * FieldTemplateStore.SetProvider.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Training;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Linq;

namespace Brateria.Enterprise.Structures.Training
{
    public sealed class SqlFieldTemplateStore : IFieldTemplateStore
    {
        private readonly string _connectionString;

        public SqlFieldTemplateStore(string connectionString)
        {
            // Only null is rejected here; blank strings are filtered out by
            // TrainingStoreBootstrapper.Configure.
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        private SqlDbContext CreateContext()
        {
            var context = new SqlDbContext { ConnString = _connectionString };
            // Each query or SaveChanges on this context fails after 30 seconds instead of waiting
            // on the provider default.
            context.Database.SetCommandTimeout(TimeSpan.FromSeconds(30));

            return context;
        }

        public int? FindTemplate(Guid locatorId, string templateString)
        {
            // Null is treated as the empty string, so lookups with null and "" match the same row,
            // just as GetOrCreateTemplate stores them.
            templateString ??= string.Empty;

            using var context = CreateContext();

            return context.TrainingTemplates
                .AsNoTracking()
                .Where(t => t.LocatorId == locatorId && t.TemplateString == templateString)
                .Select(t => (int?)t.Id)
                .FirstOrDefault();
        }

        public StoredFieldZone ReadFieldZone(int templateId, Guid fieldId)
        {
            using var context = CreateContext();

            TrainingField field = context.TrainingFields
                .AsNoTracking()
                .FirstOrDefault(f => f.TemplateId == templateId && f.FieldId == fieldId);

            // Returns null when the template has no row for this field.
            return field == null ? null : ToZone(field);
        }

        public int GetOrCreateTemplate(Guid projectId, Guid locatorId, string templateString)
        {
            templateString ??= string.Empty;

            using var context = CreateContext();

            TrainingTemplate template = context.TrainingTemplates
                .FirstOrDefault(t => t.LocatorId == locatorId && t.TemplateString == templateString);

            if (template == null)
            {
                template = new TrainingTemplate
                {
                    ProjectId = projectId,
                    LocatorId = locatorId,
                    TemplateString = templateString
                };

                context.TrainingTemplates.Add(template);
                context.SaveChanges();
            }

            // For a newly added template this is the key assigned during SaveChanges.
            return template.Id;
        }

        public int? GetFieldChangedCounter(int templateId, Guid fieldId)
        {
            using var context = CreateContext();

            return context.TrainingFields
                .AsNoTracking()
                .Where(f => f.TemplateId == templateId && f.FieldId == fieldId)
                .Select(f => (int?)f.ChangedCntr)
                .FirstOrDefault();
        }

        /// <summary>
        /// Inserts or updates the field row, then copies the zone into it and clears the
        /// pending-change counter.
        /// </summary>
        public void WriteFieldZone(int templateId, Guid fieldId, string fieldName, StoredFieldZone zone)
        {
            ArgumentNullException.ThrowIfNull(zone);

            using var context = CreateContext();

            TrainingField field = context.TrainingFields
                .FirstOrDefault(f => f.TemplateId == templateId && f.FieldId == fieldId);

            if (field == null)
            {
                field = new TrainingField
                {
                    TemplateId = templateId,
                    FieldId = fieldId
                };

                context.TrainingFields.Add(field);
            }

            // A null name keeps the stored name, or gives "" for a new row; for example, an
            // existing "Total" stays "Total" when null is passed.
            field.FieldName = fieldName ?? field.FieldName ?? string.Empty;
            ApplyZone(field, zone);
            // Writing a zone resets the counter to 0; MarkFieldPendingChange sets it to 1, so the
            // value is a flag and never counts up.
            field.ChangedCntr = 0;

            context.SaveChanges();
        }

        public void MarkFieldPendingChange(int templateId, Guid fieldId)
        {
            using var context = CreateContext();

            TrainingField field = context.TrainingFields
                .FirstOrDefault(f => f.TemplateId == templateId && f.FieldId == fieldId);

            if (field == null)
            {
                // A missing field is ignored without error; DeleteField handles that case the same
                // way.
                return;
            }

            field.ChangedCntr = 1;
            context.SaveChanges();
        }

        public void DeleteField(int templateId, Guid fieldId)
        {
            using var context = CreateContext();

            TrainingField field = context.TrainingFields
                .FirstOrDefault(f => f.TemplateId == templateId && f.FieldId == fieldId);

            if (field == null)
            {
                return;
            }

            context.TrainingFields.Remove(field);
            context.SaveChanges();
        }

        /// <summary>
        /// Templates are ordered by Id and fields by FieldId, so exporting unchanged data gives the
        /// same indented JSON each time.
        /// </summary>
        public string ExportProject(Guid projectId)
        {
            using var context = CreateContext();

            var templates = context.TrainingTemplates
                .AsNoTracking()
                .Include(t => t.Fields)
                .Where(t => t.ProjectId == projectId)
                .OrderBy(t => t.Id)
                .ToList();

            var export = new ProjectTrainingExport
            {
                ProjectId = projectId,
                Templates = templates
                    .Select(t => new TemplateExport
                    {
                        LocatorId = t.LocatorId,
                        TemplateString = t.TemplateString,
                        Fields = t.Fields
                            .OrderBy(f => f.FieldId)
                            .Select(f => new FieldExport
                            {
                                FieldId = f.FieldId,
                                FieldName = f.FieldName,
                                ChangedCntr = f.ChangedCntr,
                                Zone = ToZone(f)
                            })
                            .ToList()
                    })
                    .ToList()
            };

            return JsonConvert.SerializeObject(export, Formatting.Indented);
        }

        /// <summary>
        /// Merges an export into the database under projectId; the ProjectId stored in the JSON is
        /// not used.
        /// </summary>
        public void ImportProject(Guid projectId, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("Training export JSON is empty.", nameof(json));
            }

            ProjectTrainingExport export = JsonConvert.DeserializeObject<ProjectTrainingExport>(json)
                                           ?? throw new InvalidOperationException("Invalid training export JSON.");

            using var context = CreateContext();

            foreach (TemplateExport t in export.Templates)
            {
                TrainingTemplate template = context.TrainingTemplates
                    .Include(x => x.Fields)
                    .FirstOrDefault(x => x.LocatorId == t.LocatorId && x.TemplateString == (t.TemplateString ?? string.Empty));

                if (template == null)
                {
                    template = new TrainingTemplate
                    {
                        ProjectId = projectId,
                        LocatorId = t.LocatorId,
                        TemplateString = t.TemplateString ?? string.Empty
                    };

                    context.TrainingTemplates.Add(template);
                }
                else
                {
                    // A template matched by locator and string is moved to the importing project.
                    template.ProjectId = projectId;
                }

                // Fields already stored but absent from the JSON are kept; the import only adds or
                // overwrites.
                foreach (FieldExport f in t.Fields)
                {
                    TrainingField field = template.Fields.FirstOrDefault(x => x.FieldId == f.FieldId);

                    if (field == null)
                    {
                        field = new TrainingField { FieldId = f.FieldId };
                        template.Fields.Add(field);
                    }

                    field.FieldName = f.FieldName ?? string.Empty;
                    field.ChangedCntr = f.ChangedCntr;
                    // A field without a zone gets the default values of a new StoredFieldZone.
                    ApplyZone(field, f.Zone ?? new StoredFieldZone());
                }
            }

            // All templates and fields are saved in one call at the end, so an exception thrown
            // during the loop leaves nothing written.
            context.SaveChanges();
        }

        /// <summary>
        /// Copies the same seventeen values that ApplyZone writes, including DateCreated; a new
        /// zone property has to be added to both.
        /// </summary>
        private static StoredFieldZone ToZone(TrainingField f)
        {
            return new StoredFieldZone
            {
                Left = f.Left,
                Top = f.Top,
                Width = f.Width,
                Height = f.Height,
                Page = f.Page,
                AnchorLeft = f.AnchorLeft,
                AnchorTop = f.AnchorTop,
                AnchorRight = f.AnchorRight,
                AnchorBottom = f.AnchorBottom,
                AnchorTopLeft = f.AnchorTopLeft,
                AnchorLeftDistance = f.AnchorLeftDistance,
                AnchorTopDistance = f.AnchorTopDistance,
                AnchorRightDistance = f.AnchorRightDistance,
                AnchorBottomDistance = f.AnchorBottomDistance,
                AnchorTopLeftDistanceX = f.AnchorTopLeftDistanceX,
                AnchorTopLeftDistanceY = f.AnchorTopLeftDistanceY,
                DateCreated = f.DateCreated
            };
        }

        private static void ApplyZone(TrainingField f, StoredFieldZone z)
        {
            f.Left = z.Left;
            f.Top = z.Top;
            f.Width = z.Width;
            f.Height = z.Height;
            f.Page = z.Page;

            f.AnchorLeft = z.AnchorLeft;
            f.AnchorTop = z.AnchorTop;
            f.AnchorRight = z.AnchorRight;
            f.AnchorBottom = z.AnchorBottom;
            f.AnchorTopLeft = z.AnchorTopLeft;

            f.AnchorLeftDistance = z.AnchorLeftDistance;
            f.AnchorTopDistance = z.AnchorTopDistance;
            f.AnchorRightDistance = z.AnchorRightDistance;
            f.AnchorBottomDistance = z.AnchorBottomDistance;

            f.AnchorTopLeftDistanceX = z.AnchorTopLeftDistanceX;
            f.AnchorTopLeftDistanceY = z.AnchorTopLeftDistanceY;

            // The date comes from the zone, so imported and rewritten fields keep the zone's date
            // rather than the time of saving.
            f.DateCreated = z.DateCreated;
        }
    }

    public static class TrainingStoreBootstrapper
    {
        public static void Configure(string connectionString)
        {
            // A null or blank connection string returns without calling SetProvider, so no SQL
            // store is registered.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }

            FieldTemplateStore.SetProvider(new SqlFieldTemplateStore(connectionString));
        }
    }
}
