using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Every lookup goes through a static event, so one set of handlers serves the whole process. These
/// events return values, so with several handlers attached only the last one's result is used.
/// </summary>
public class SCProjectCollections {
    #region Events

    /// <summary>
    /// Get locator collection
    /// </summary>
    public static event Func<List<ILocator>> GetLocatorCollection;
    
    /// <summary>
    /// Get locator by name event
    /// </summary>
    public static event Func<string, ILocator> GetLocaterByNameEvent;

    /// <summary>
    /// Get database collection
    /// </summary>
    public static event Func<List<IDatabase>> GetDatabaseCollection;
    
    /// <summary>
    /// Get database by name event
    /// </summary>
    public static event Func<string, IDatabase> GetDatabaseByNameEvent;

    /// <summary>
    /// Get validation rule collection
    /// </summary>
    public static event Func<List<IValidationRule>> GetValidationRuleCollection;
    
    /// <summary>
    /// Get validation rule by name event
    /// </summary>
    public static event Func<string, IValidationRule> GetValidationRuleByNameEvent;
    
    /// <summary>
    /// Get field formatter collection
    /// </summary>
    public static event Func<List<IFieldFormatter>> GetFormatterCollection;

    /// <summary>
    /// Get field formatter by name event
    /// </summary>
    public static event Func<string, IFieldFormatter> GetFormatterByNameEvent;
    

    #endregion

    #region Static Methods

    /// <summary>
    /// Gets the database by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCDatabase object.</returns>
    /// <exception cref="ScriptException">If hte database with the specified name does not exist.</exception>
    public static SCDatabase GetDatabaseByName(string name) {
        // With no handler attached this returns null, while an attached handler that finds nothing
        // makes it throw. This lets callers tell an unwired lookup from an unknown name.
        if (GetDatabaseByNameEvent != null) {
	        IDatabase iDatabase = GetDatabaseByNameEvent(name);
            if (iDatabase != null) {                
                return new SCDatabase {
                    Database = iDatabase,
                };
            }

            throw new ScriptException("A database with name '" + name + "' does not exist!");
        }

        return null;
    }

    /// <summary>
    /// Resolves project setting database definition for IDatabase implementations.
    /// </summary>
    /// <param name="id">Identifier of database definition.</param>
    /// <param name="name">Name of database definition.</param>
    /// <returns>Database definition.</returns>
    public static IDatabase ResolveDatabaseDefinition(Guid id, string name) {
        // Guid.Empty means no id was given, and only then is the name used. A non-empty id never
        // falls back to the name, even when no database has that id.
        if (id != Guid.Empty) {
            // Yields null when no handler is attached, when the handler returns null, or when no
            // Id matches. This method throws no ScriptException of its own.
            return GetDatabaseCollection?.Invoke()?.FirstOrDefault(db => db.Id == id);
            }
        else {
            // Unlike GetDatabaseByName, an unknown name returns null here instead of throwing.
            return GetDatabaseByNameEvent?.Invoke(name);
        }
    }

    /// <summary>
    /// Gets a collection of locators.
    /// </summary>
    /// <returns>SCLocatorCollection collection of locators.</returns>
    public static List<SCLocator> GetLocatorsCollection() {
        if (GetLocatorCollection != null) {
            // The handler must return a list, not null, because the foreach below throws a
            // NullReferenceException on null.
            List<ILocator> locatorList = GetLocatorCollection();
            // A new list is built on each call, so callers may change it freely. Its wrappers
            // still hold the same ILocator instances the handler returned.
            List<SCLocator> locators = new();

            foreach (ILocator iLocator in locatorList) {
                locators.Add(new SCLocator {
                    Locator = iLocator,
                });
            }
            // An empty source gives an empty list, not null; null means no handler is attached.
            return locators;
        }

        return null;
    }

    /// <summary>
    /// Gets a locator by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCLocator.</returns>
    /// <exception cref="ScriptException">If the locator with the specified name does not exist.</exception>
    public static SCLocator GetLocatorByName(string name) {
        if (GetLocaterByNameEvent != null) {
            ILocator locator = GetLocaterByNameEvent(name);

            if (locator != null) {
                return new SCLocator {
                    Locator = locator,
                };
            }

            throw new ScriptException("A locator with name '" + name + "' does not exist!");
        }

        return null;
    }

    /// <summary>
    /// Gets a locator by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCLocatorFunctionFile.</returns>
    /// <exception cref="ScriptException">If the locator with the specified name does not exist.</exception>
	public static SCLocatorFunctionFile GetLocatorFunctionFileByName(string name) {
	    if (GetLocaterByNameEvent != null) {
		    // The type pattern fails both on a null result and on a locator that is not an
		    // IFunctionFileLocator. So an existing locator of another kind throws here too.
		    if (GetLocaterByNameEvent(name) is IFunctionFileLocator iFunctionFileLocator) {
			    return new SCLocatorFunctionFile {
				    Locator = iFunctionFileLocator,
			    };
		    }

		    throw new ScriptException("A function file locator with name '" + name + "' does not exist!");
	    }

	    return null;
    }

    /// <summary>
    /// Gets a format locator by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCLocatorFormat.</returns>
    public static SCLocatorFormat GetLocatorFormatByName(string name) {
	    if (GetLocaterByNameEvent != null) {
		    // Any locator kind is accepted here; no type check is made.
		    ILocator iLocator = GetLocaterByNameEvent(name);

            if (iLocator != null) {

            return new SCLocatorFormat {
                Locator = iLocator,
            };
        }

            throw new ScriptException("A format locator with name '" + name + "' does not exist!");
        }

        return null;
    }

    /// <summary>
    /// Gets a collection of field formatters.
    /// </summary>
    /// <returns>Collection of field formatters.</returns>
    public static List<SCFormatter> GetFormattersCollection() {
        if (GetFormatterCollection != null) {
			// As with locators, a null list from the handler makes the foreach throw, and an empty
			// one gives an empty list.
			List<IFieldFormatter> fieldFormatters = GetFormatterCollection();
            List<SCFormatter> formatters = new();

            foreach (IFieldFormatter fFormatter in fieldFormatters) {
                formatters.Add(new SCFormatter {
                    Formatter = fFormatter,
                });
            }
            return formatters;
        }

        return null;
    }

    /// <summary>
    /// Gets a formatter by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCFormatter.</returns>
    /// <exception cref="ScriptException">If the formatter with the specified name does not exist.</exception>
    public static SCFormatter GetFormatterByName(string name) {
        // Same contract as GetDatabaseByName: null only when no handler is attached, otherwise a
        // wrapper or a ScriptException.
        if (GetFormatterByNameEvent != null) {
            IFieldFormatter fieldFormatter = GetFormatterByNameEvent(name);

            if (fieldFormatter != null) {

            return new SCFormatter {
                Formatter = fieldFormatter,
            };
        }

            throw new ScriptException("A field formatter with name '" + name + "' does not exist!");
        }

        return null;
    }

    /// <summary>
    /// Gets a collection of validation rules.
    /// </summary>
    /// <returns>Collection of validation rules.</returns>
    public static List<SCValidationRule> GetValidationRulesCollection() {
        if (GetValidationRuleCollection != null) {
            List<IValidationRule> ruleList = GetValidationRuleCollection();
            List<SCValidationRule> validationRules = new();

            foreach (IValidationRule request in ruleList) {
                validationRules.Add(new SCValidationRule {
                    ValidationRule = request,
                });
            }
            return validationRules;
        }

        return null;
    }

    /// <summary>
    /// Gets a validation rule by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>SCValidationRule.</returns>
    /// <exception cref="ScriptException">If the validation rule with the specified name does not exist.</exception>
    public static SCValidationRule GetValidationRuleByName(string name) {
        if (GetValidationRuleByNameEvent != null) {
            IValidationRule validationRule = GetValidationRuleByNameEvent(name);

            if (validationRule != null) {

            return new SCValidationRule {
                ValidationRule = validationRule,
            };
        }

            throw new ScriptException("A validation rule with name '" + name + "' does not exist!");
        }

        return null;
    }

    /// <summary>
    /// Gets a collection of database.
    /// </summary>
    /// <returns>Collection of databases.</returns>
    public static List<SCDatabase> GetDatabasesCollection() {
        if (GetDatabaseCollection != null) {
            List<IDatabase> databaseList = GetDatabaseCollection();
            List<SCDatabase> dbass = new();

            foreach (IDatabase request in databaseList) {
                dbass.Add(new SCDatabase {
                    Database = request,
                });
            }
            return dbass;
        }
        return null;
    }
    #endregion
}
