/*
 * Wraps the Azure Text Analytics client to run named-entity recognition on a text and converts
 * each recognized entity into the shared Entity type with its category, subcategory, span and
 * confidence.
 */
using System;
using System.Collections.Generic;
using Azure;
using Azure.AI.TextAnalytics;
using Brateria.Enterprise.Activities.Extraction.Settings.Spacy;

namespace Brateria.Enterprise.Activities.Extraction.Settings.TextAnalysis;

class AzureAiTextAnalyticsClient
{
    TextAnalyticsClient _client;

    /// <summary>
    /// Must be called before ProcessText, which uses the client created here.
    /// </summary>
    public void Initialize(string endPoint, string apiKey)
    {
        var credential = new AzureKeyCredential(apiKey);
        var endPointUri = new Uri(endPoint);
        _client = new TextAnalyticsClient(endPointUri, credential);
    }

    public List<Entity> ProcessText(string text)
    {
        var returnValue = new List<Entity>();

        var entities = _client.RecognizeEntities(text).Value;
        foreach (var catEntity in entities)
        {
            // End is exclusive: an entity at offset 10 with length 5 gets Start 10 and End 15.
            returnValue.Add(new()
            {
                Category = catEntity.Category.ToString(),
                SubCategory = catEntity.SubCategory,
                Start = catEntity.Offset,
                End = catEntity.Offset + catEntity.Length,
                Text = catEntity.Text,
                Confidence = catEntity.ConfidenceScore
            });
        }

        return returnValue;
    }
}
