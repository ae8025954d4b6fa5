/*
 * Lookup editor backed by a relational database. It works like the local database variant but
 * draws from the relational databases. Its lookup field list starts with a blank entry, so a field
 * can be left unmapped.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Databases = Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupRelationalDatabase : DesignLookupBase
    {
        #region Member Variables

        List<string>? _itemsList;

        #endregion

        #region Construction

        public DesignLookupRelationalDatabase(ValidationFormLookupRelationalDatabase item, ValidationEditorDialogViewModel parent) : base(item, parent)
        {
        }


        #endregion

        #region Properties (settings)

        [Display(Name = "Source", GroupName = "Lookup", Order = 2)]
        public string? SelectedItem
        {
            // The cast requires `Settings` to be a `ValidationFormLookupRelationalDatabase`, which
            // the constructor ensures.
            get => ((ValidationFormLookupRelationalDatabase)Settings).Database?.Name;
            set
            {
                ValidationFormLookupRelationalDatabase lookupDatabase = (ValidationFormLookupRelationalDatabase)Settings;
                // The match is exact and case-sensitive. An unknown name clears `Database` to
                // null, and no notification is raised.
                if (lookupDatabase.Database == null || !lookupDatabase.Database.Name.Equals(value))
                {
                    lookupDatabase.Database = DatabasesCollection.RelationalDatabases.FirstOrDefault(p => p.Name.Equals(value)) as Databases.BaseDatabase;
                }
            }
        }

        [Display(AutoGenerateField = false)]
        public List<string> ItemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    _itemsList = [];
                }

                // The same list instance is refilled on every read, in name order.
                _itemsList.Clear();
                _itemsList.AddRange(DatabasesCollection.RelationalDatabases.OrderBy(p => p.Name).Select(p => p.Name));
                return _itemsList;
            }
        }

        [Display(AutoGenerateField = false)]
        protected override List<string> LookupFieldsList
        {
            get
            {
                // The leading "" gives the drop-downs an empty choice. For example, columns A and
                // B give ["", "A", "B"]; a row left on "" is dropped when mappings are written
                // back.
                List<string> items = [""];
                Databases.BaseDatabase? database = ((ValidationFormLookupRelationalDatabase)Settings).Database;
                if (database != null)
                {
                    items.AddRange(database.SelectedColumns);
                }
                return items;
            }
        }

        #endregion
    }
}
