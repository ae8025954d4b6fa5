/*
 * Holds an ordered list of migration items, loads such a list from an XML file and applies each
 * item in turn to a string. LoadFromFile deserializes into a separate instance and rejects the
 * file if any bracketed search text names no MigrationProperties member; it leaves the instance it
 * is called on untouched. Migrate then passes a value through the items of the instance it is
 * called on.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml.Schema;
using System;
using System.IO;

namespace Brateria.Enterprise.Common.Interfaces
{
    public class ConfigMigration
    {
        public ConfigMigration()
        {
            Items = new List<ConfigMigrationItem>();
        }

        public List<ConfigMigrationItem> Items { get; set; }

        public ConfigMigration LoadFromFile(string fileName)
        {
            string input = File.ReadAllText(fileName);

            XmlSerializer serializer = new XmlSerializer(typeof(ConfigMigration));

            ConfigMigration result = null;
            using (TextReader reader = new StringReader(input))
            {
                result = (ConfigMigration)(serializer.Deserialize(reader));
            }

            foreach (var item in result.Items)
            {
                // extract property names and check validity
                if (item.SearchText.StartsWith("[") && item.SearchText.EndsWith("]"))
                {
                    // Strips the brackets and lowercases the name, so "[FileName]" becomes
                    // "filename" and is compared with lowercased enum names, ignoring case. "[]"
                    // yields an empty name that matches nothing and throws.
                    string property = item.SearchText.Substring(1, item.SearchText.Length - 1 - 1).ToLower();

                    bool found = false;
                    foreach (var e in Enum.GetValues(typeof(MigrationProperties)))
                    {
                        if (property.Equals(e.ToString().ToLower()))
                        {
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        throw new Exception("Error in migration file: Invalid property name '" + property + "'");
                    }
                }
            }

            return result;
        }

        public string Migrate(string source, MigrationProperties property = MigrationProperties.None, bool addIfMissing = false)
        {
            string result = source;

            // Each item receives the previous item's output, so list order matters; with no items
            // the source comes back unchanged.
            foreach (var item in Items)
            {
                result = item.Migrate(result, property, addIfMissing);
            }
            return result;
        }

    }
}
