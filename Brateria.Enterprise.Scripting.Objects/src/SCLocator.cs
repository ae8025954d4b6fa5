using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlternativeWrapper = Brateria.Enterprise.Common.Interfaces.IAlternative;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Represents a locator object used to configure and retrieve information about locators within the scripting
/// context.
/// </summary>
/// <remarks>Use this class to access properties such as the locator's name, type, and associated regions.  It
/// provides a higher-level abstraction for working with locator objects in scripting scenarios.</remarks>
public class SCLocator
{

    /// <summary>
    /// Wrapped engine locator. Every member reads through it, so it must be set before any member
    /// is used. Subclasses cast it to the interface their locator type needs.
    /// </summary>
    internal ILocator Locator;

    /// <summary>
    /// Gets the name of the locator.
    /// </summary>
    public string Name => Locator.Name;


    /// <summary>
    /// Gets the unique identifier for the locator.
    /// </summary>
    public Guid Id => Locator.Id;

    /// <summary>
    /// Gets the type of locator used to identify elements within the UI.
    /// </summary>
    public LocatorTypes LocatorType => (LocatorTypes)Locator.LocatorType;

    /// <summary>
    /// Gets the region associated with the current locator.
    /// </summary>
    public SCRegion Region => new () { Region = Locator.Region };


    /// <summary>
    /// Gets the collection of alternative values for the current configuration, if available.
    /// </summary>
    /// <remarks>The collection includes all fallback values that can be used in attempted matches. This
    /// property is not available for published locators. For locator types without alternatives, use the
    /// <c>SubFields</c> collection instead.</remarks>
    public List<SCAlternative> Alternatives
    {
        get
        {
            // Published locators expose no stored results. The exception comes from the locator
            // itself, so scripts see its message.
            if (Locator is PublishedLocator pLt)
                throw pLt.Unavailable();

            // A new list is built on each read, so adding to or removing from it does not change
            // the locator's own results.
            var subFieldsFixedSet = new List<SCAlternative>();
            switch ((LocatorTypes)Locator.LocatorType)
            {
                case LocatorTypes.FormatLocator:
                case LocatorTypes.TextSearchNegative:
                case LocatorTypes.Line:
                case LocatorTypes.BarcodeLocator:
                case LocatorTypes.SelectionListModel:
                    // Stored alternatives are flagged as confirmed. SubFields is left unset for
                    // these types.
                    foreach (var alt in Locator.StoredAlternatives)
                    {
                        subFieldsFixedSet.Add(new SCAlternative()
                        {
                            Alternative = ((Alternative)alt).Clone(),
                            IsValidationConfirmed = true
                        });
                    }
                    break;
                case LocatorTypes.DatabaseLocator:
                    // One alternative per database result row, with one sub-field per result
                    // field. Result fields are paired with dbLt.Fields by index, so both must
                    // share the same order, and dbLt.Fields needs at least as many entries as each
                    // row has fields.
                    var dbLt = Locator as IDatabaseLocator;
                    foreach (LocalDbData result in dbLt.Results)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = new List<SCAlternativeSubField>(),
                            Alternative = new Brateria.Enterprise.Common.Structures.Alternative()
                            {
                                Confidence = result.Confidence
                            }
                        };
                        for (var i = 0; i < result.Fields.Count; i++)
                        {
                            // The field's first alternative is used. When it has none, either null
                            // or an empty list, the raw result value is used with the row's
                            // confidence.
                            var allAlternative = result.Fields[i].Alternatives?.FirstOrDefault() ??
                                            new Alternative
                                            {
                                                Value = result.Fields[i].ResultValue,
                                                Confidence = result.Confidence
                                            };
                            alt.SubFields.Add(new SCAlternativeSubField
                            {
                                Alternative = new SCAlternative
                                {
                                    Alternative = allAlternative
                                },
                                FieldName = dbLt.Fields[i].Name
                            });
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.TableLocator:
                    // Rows are counted from the first column only. Every column must hold at least
                    // that many results, and at least one column must exist, since First throws on
                    // an empty list. Example: 3 columns with 2 results each give 2 alternatives of
                    // 3 sub-fields.
                    var tableLt = Locator as ITableLocator;
                    for (var resultNumber = 0; resultNumber < tableLt.TableLocatorFields.First().Results.Count; resultNumber++)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = new List<SCAlternativeSubField>()
                        };
                        for (var locatorField = 0; locatorField < tableLt.TableLocatorFields.Count; locatorField++)
                        {
                            var sf = new SCAlternativeSubField();
                            sf.Alternative = new SCAlternative
                            {
                                Alternative = ((Alternative)tableLt.TableLocatorFields[locatorField].Results[resultNumber]).Clone()
                            };
                            sf.FieldName = tableLt.TableLocatorFields[locatorField].Name;
                            alt.SubFields.Add(sf);
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.ZoneLocator:
                    var zoneLt = Locator as IZoneLocator;
                    // Each zone field result is itself a list of candidates, and only the first of
                    // each is kept. The result count comes from the first field, under the same
                    // rules as the table case.
                    for (var resultNr = 0; resultNr < zoneLt.Fields.First().Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = []
                        };
                        for (var @field = 0; @field < zoneLt.Fields.Count; @field++)
                        {
                            var sf = new SCAlternativeSubField ();
                            sf.Alternative = new SCAlternative
                            {
                                Alternative = ((Alternative)zoneLt.Fields[@field].Results[resultNr].FirstOrDefault()).Clone()
                            };
                            sf.FieldName = zoneLt.Fields[@field].Name;
                            alt.SubFields.Add(sf);
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.TrainableLocator:
                    var trainableLt = Locator as ITrainableLocator;
                    // Same shape as the table case: rows are counted from the first field, with
                    // one sub-field per field, paired by position.
                    for (var resultNr = 0; resultNr < trainableLt.Fields.First().Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = new List<SCAlternativeSubField>()
                        };
                        for (var fieldNr = 0; fieldNr < trainableLt.Fields.Count; fieldNr++)
                        {
                            var sf = new SCAlternativeSubField ();
                            sf.Alternative = new SCAlternative
                            {
                                Alternative = ((Alternative)trainableLt.Fields[fieldNr].Results[resultNr]).Clone()
                            };
                            sf.FieldName = trainableLt.Fields[fieldNr].Name;
                            alt.SubFields.Add(sf);
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.AmountLocator:
                    var invLt = Locator as IInvoiceLocator;
                    for (var resultNr = 0; resultNr < invLt.Fields.First().Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = []
                        };
                        for (var fieldNr = 0; fieldNr < invLt.Fields.Count; fieldNr++)
                        {
                            var sf = new SCAlternativeSubField ();
                            sf.Alternative = new SCAlternative
                            {
                                Alternative = ((Alternative)invLt.Fields[fieldNr].Results[resultNr]).Clone()
                            };
                            sf.FieldName = invLt.Fields[fieldNr].Name;
                            alt.SubFields.Add(sf);
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.FunctionFileLocator:
                    var ffLt = Locator as IFunctionFileLocator;
                    // Each function-file result becomes one alternative with four fixed
                    // sub-fields: Type, SubType, ActionSet and ConditionString. No confidence is
                    // set on any of them.
                    for (var resultNr = 0; resultNr < ffLt.Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative
                        {
                            SubFields =
                                [
                                    new SCAlternativeSubField
                                    {
                                        Alternative = new SCAlternative
                                        {
                                            Alternative = new Alternative
                                            {
                                                Value = ffLt.Results[resultNr].Type
                                            }
                                        },
                                        FieldName = "Type"
                                    },
                                    new SCAlternativeSubField
                                    {
                                        Alternative = new SCAlternative
                                        {
                                            Alternative = new Alternative
                                            {
                                                Value = ffLt.Results[resultNr].SubType
                                            }
                                        },
                                        FieldName = "SubType"
                                    },
                                    new SCAlternativeSubField
                                    {
                                        Alternative = new SCAlternative
                                        {
                                            Alternative =
                                                new Alternative
                                                {
                                                    Value = ffLt.Results[resultNr].ActionSet
                                                }
                                        },
                                        FieldName = "ActionSet"
                                    },
                                    new SCAlternativeSubField
                                    {
                                        Alternative = new SCAlternative
                                        {
                                            Alternative =
                                                new Alternative
                                                {
                                                    Value = ffLt.Results[resultNr].ConditionString
                                                }
                                        },
                                        FieldName = "ConditionString"
                                    }
                                ]
                        };
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.Classifier:
                case LocatorTypes.CustomMultiClassifier:
                case LocatorTypes.CustomSingleClassifier:
                case LocatorTypes.CustomSingleSklSvmClassifier:
                    var classificationLt = Locator as IClassificationLocator;
                    // The default sub-fields are Type and Confidence, with the confidence stored
                    // as text.
                    for (int resultNr = 0; resultNr < classificationLt.Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative
                        {
                            SubFields =
                            [
                                new()
                                {
                                    Alternative = new SCAlternative
                                    {
                                        Alternative = new Alternative
                                        {
                                            Value = classificationLt.Results[resultNr].Type
                                        }
                                    },
                                    FieldName = "Type"
                                },
                                new()
                                {
                                    Alternative = new SCAlternative
                                    {
                                        Alternative = new Alternative
                                        {
                                            Value = classificationLt.Results[resultNr].Confidence.ToString()
                                        }
                                    },
                                    FieldName = "Confidence"
                                },
                            ]
                        };
                        // When the result carries named field values, the default sub-fields are
                        // replaced, not extended. There is one sub-field per locator field, valued
                        // by a lookup on its name.
                        if (classificationLt.Results[resultNr] is IClassLocatorFieldResult fields) 
                        {
                            alt.SubFields = [.. classificationLt.Fields.Select(locatorField => new SCAlternativeSubField
                                    {
                                        FieldName = locatorField.Name,
                                        Alternative = new SCAlternative
                                        {
                                            Alternative = new Alternative
                                            {
                                                Value = fields.GetValue(locatorField.Name),
                                            }
                                        }
                                    })];
                        }

                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                case LocatorTypes.Nlp:
                    var nlpLt = Locator as INlpLocator;
                    for (var resultNr = 0; resultNr < nlpLt.Fields.First().Results.Count; resultNr++)
                    {
                        var alt = new SCAlternative()
                        {
                            SubFields = new List<SCAlternativeSubField>()
                        };
                        for (var fieldNr = 0; fieldNr < nlpLt.Fields.Count; fieldNr++)
                        {
                            var sf = new SCAlternativeSubField ();
                            sf.Alternative = new SCAlternative
                            {
                                Alternative = ((Alternative)nlpLt.Fields[fieldNr].Results[resultNr]).Clone()
                            };
                            sf.FieldName = nlpLt.Fields[fieldNr].Name;
                            alt.SubFields.Add(sf);
                        }
                        subFieldsFixedSet.Add(alt);
                    }
                    break;
                
                default:
                    // Any type not listed above ends here, so a new locator type must be added to
                    // this switch before scripts can read its alternatives.
                    throw new System.Exception("Alternatives collections does not exist for this locator type. Please use SubFields collection instead");

            }

            // Empty, not null, when the locator holds no results for a listed type.
            return subFieldsFixedSet;
        }
    }

    /// <summary>
    /// Processes the specified text using the locator engine and returns a list of matching alternatives.
    /// </summary>
    /// <remarks>If the locator engine returns no alternatives, the method attempts to extract alternatives
    /// directly from the locator's output based on its type. For certain locator types, only specific alternative sets
    /// are supported. If the locator type is not recognized, an exception is thrown.</remarks>
    /// <param name="targetText">The collection of text strings to evaluate. Each string represents a segment of text to be processed for
    /// alternative results. Cannot be null.</param>
    /// <returns>A list of candidate alternatives found in the provided text. The list will be empty if no alternatives are
    /// found.</returns>
    /// <exception cref="System.Exception">Thrown if the locator type is not supported for alternative extraction.</exception>
    public virtual List<SCAlternative> ExecuteOnText(List<string> targetText)
    {
        // Runs on text only: no documents, a fresh progress sink that nothing observes, no
        // cancellation, and a file criterion of ".*", which matches every file.
        var alternatives = Locator.Execute(
                                            targetText,
                                            null,
                                            0,
                                            new Progress<ProgressMessage>(),
                                            CancellationToken.None,
                                            false,
                                            ".*");

        // Any non-null result, even an empty one, is returned as is. Only a null result falls back
        // to the stored Alternatives, and only for the types listed below. Any other type,
        // including the text-search and single-classifier types, then throws.
        if (alternatives is not null)
        {
            return [.. alternatives.Select(p => new SCAlternative()
                                                {
                                                    Alternative = (p as Alternative).Clone()
                                                })];
        }

        // if engine does not return anything...
        // Alternatives are only supported for certain locator types.
        return (LocatorTypes)Locator.LocatorType switch
        {
            LocatorTypes.TableLocator
            or LocatorTypes.ZoneLocator
            or LocatorTypes.DatabaseLocator
            or LocatorTypes.AmountLocator
            or LocatorTypes.TrainableLocator
            or LocatorTypes.FunctionFileLocator
            or LocatorTypes.Classifier
            or LocatorTypes.CustomMultiClassifier
            or LocatorTypes.Nlp
                => Alternatives,
           
            _ => throw new System.Exception("Alternatives collection does not exist for this locator type. Please use SubFields collection instead or cast to specific locator type")
        };

    }

    /// <summary>
    /// Asynchronously executes the locator on the specified documents and returns a list of matching alternatives.
    /// </summary>
    /// <remarks>This method is typically used for scenarios where locator-based document processing is
    /// required, such as batch classification or alternative generation. The result list is determined after executing
    /// the locator on the provided documents. The locator must be of a type that supports alternatives
    /// collections.</remarks>
    /// <param name="documents">A list of documents to be processed by the locator. Each document must not be null.</param>
    /// <param name="batch">The batch process context used for document processing. Cannot be null.</param>
    /// <param name="fileCriteria">A regular expression pattern that specifies which files to include when processing the documents. The default value
    /// matches all files.</param>
    /// <returns>A list of alternatives found by the locator for the provided documents. The list will be empty if no
    /// alternatives are found.</returns>
    /// <exception cref="System.Exception">Thrown if the locator type is not supported for retrieving alternatives. Use the appropriate property or cast
    /// the locator to a supported type.</exception>
    public virtual List<SCAlternative> ExecuteOnDocuments(List<SCDocument> documents, SCProcess batch, string fileCriteria = ".*")
    {
        // Checked before any OCR data is loaded, so a published locator leaves the documents
        // untouched.
        if (Locator is PublishedLocator pLt)
            throw pLt.Unavailable();

        // Holds the documents whose OCR results this call loads. The finally block unloads only
        // these, so OCR data that was already present stays in place.
        var docs = new List<Common.Structures.WorkflowDocument>();


        List<AlternativeWrapper> alternatives;
        try
        {
            //before execute, we need to ensure the OcrResults are added if the OcrResults on the file is empty
            foreach (var doc in documents)
            {
                // OCR data is loaded only when the first medium has none, and then for every
                // medium with an export file. Documents without media are skipped.
                if (doc.Media.Any() && doc.Document.Media[0].OcrResults is null)
                {
                    foreach (var medium in doc.Document.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                    {
                        medium.OcrResults = Crypto.DeserializeOcrResults(medium.OcrResultsExportFile);
                    }
                    docs.Add(doc.Document);
                }
            }


            // The full document list is passed, not just the documents loaded above. The batch
            // supplies its DocProcess as the processing context.
            alternatives = Locator.Execute(
                                        null,
                                        documents.Select(p => p.Document).ToList(),
                                        0,
                                        new Progress<ProgressMessage>(),
                                        CancellationToken.None,
                                        false,
                                        fileCriteria,
                                        batch.DocProcess);

            // As in ExecuteOnText, only a null result falls back to the stored Alternatives, and
            // only for the listed types.
            if (alternatives is not null)
            {
                return [.. alternatives.Select(p => new SCAlternative()
                {
                    Alternative = (p as Alternative).Clone()
                })];
            }

            // if engine does not return anything...
            // Alternatives are only supported for certain locator types
            return (LocatorTypes)Locator.LocatorType switch
            {
                LocatorTypes.TableLocator
                or LocatorTypes.ZoneLocator
                or LocatorTypes.DatabaseLocator
                or LocatorTypes.AmountLocator
                or LocatorTypes.TrainableLocator
                or LocatorTypes.FunctionFileLocator
                or LocatorTypes.Classifier
                or LocatorTypes.CustomMultiClassifier
                or LocatorTypes.Nlp
                    => Alternatives,

                _ => throw new System.Exception("Alternatives collection does not exist for this locator type. Please use SubFields collection instead or case to specific locator type")
            };
        }
        finally
        {
            // Runs also when the engine or the type check throws, releasing the OCR data loaded
            // above.
            foreach (var doc in docs)
            {
                foreach (var medium in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                {
                    // Media with an export file are reset to null, so the next call loads their
                    // OCR data again.
                    medium.OcrResults?.Clear();
                    medium.OcrResults = null;
                }
            }
        }
    }

}
