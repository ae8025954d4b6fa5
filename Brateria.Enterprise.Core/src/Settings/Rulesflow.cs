/*
 * The node graph of a rules flow: a list of activity containers, each with a type, settings and
 * endpoints that point at other containers by Id. Lookup helpers return the first matching
 * container, or null. Validate checks each node by its type, then checks the whole graph. The
 * graph may hold at most one completion-error node, and each node other than the Import, Workflow
 * and CompletionError nodes must be the target of some endpoint. The store and component-id
 * methods act only on containers whose settings are present and not default, or whose settings id
 * matches.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Core.Settings;

[Serializable]
public class Rulesflow : IRulesflow
{
    public Rulesflow()
    {
        // A new flow starts with exactly one Import container, the start node that Validate
        // requires to have a target.
        Activities = new List<IActivityContainer>(1)
        {
            new ActivityContainer
            {
                ActivityType = ActivityTypes.Import
            }
        };
    }

    public List<IActivityContainer> Activities { get; set; }

    public Applications Application { get; set; }

    public T GetActivityByType<T>() where T : SettingsProfile
    {
        var activity = Activities.FirstOrDefault(p => p.ActivitySettings is T);
        // The cast cannot fail, because the container was chosen by an "is T" test on these same
        // settings.
        if (activity != null) return (T) activity.ActivitySettings;

        return null;
    }

    public IActivityContainer GetFirstActivityContainerByType(ActivityTypes type)
    {
        var activity = Activities.FirstOrDefault(p => p.ActivityType == type);
        if (activity != null) return activity;

        return null;
    }

    public ActivityContainer GetCompletionErrorContainer()
    {
        // OfType skips every other IActivityContainer implementation, so only concrete
        // ActivityContainer instances can be returned.
        return Activities.OfType<ActivityContainer>().FirstOrDefault(p => p.ActivityType == ActivityTypes.CompletionError);
    }

    public System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
    {
        var xmlMain = xml.CreateElement("Rulesflow");
        var xmlActivities = xml.CreateElement("Activities");
        xmlMain.AppendChild(xmlActivities);

        foreach (var activity in Activities)
        {
            // Every entry must be an ActivityContainer; any other implementation makes this cast
            // throw InvalidCastException.
            var xmlActivity = ((ActivityContainer) activity).SaveToXml(xml);
            xmlActivities.AppendChild(xmlActivity);
        }

        return xmlMain;
    }

    public IRulesflow LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
    {
        // The caller passes the parent of the saved element, because SaveToXml returns the
        // "Rulesflow" element itself. If that child is missing, the next line throws
        // NullReferenceException.
        var xnMainNode = xnMain.SelectSingleNode("Rulesflow");
        var xnActivities = xnMainNode.SelectNodes("Activities/Activity");

        // Clearing first drops the default Import container, so the loaded list replaces the
        // current one instead of adding to it.
        Activities.Clear();

        foreach (System.Xml.XmlNode xn in xnActivities)
        {
            var activity = new ActivityContainer();
            Activities.Add((IActivityContainer)activity.LoadFromXml(xn, optional));
        }

        return this;
    }

    public List<ValidateResult> Validate()
    {
        var result = new List<ValidateResult>();

        foreach (var act in Activities)
        {
            try
            {
                switch (act.ActivityType)
                {
                    case ActivityTypes.RuleCondition:
                        // Through "?? true", missing settings count as default, so a null profile
                        // is reported like an unset one.
                        if (act.ActivitySettings?.IsDefault ?? true)
                        {
                            result.Add(new ValidateResult($"Rule condition '{act.Name}' has no condition profile specified"));
                        }
                        else
                        {
                            // Both of the first two endpoints must have targets. A list with fewer
                            // than two endpoints throws here, and the catch below reports it.
                            if (act.EndPoints[0].TargetId == Guid.Empty || act.EndPoints[1].TargetId == Guid.Empty)
                            {
                                result.Add(new ValidateResult($"Rule condition '{act.Name}' must have both endpoints set"));
                            }
                        }
                        break;
                    case ActivityTypes.Import:
                        // Both a missing endpoint and one whose target is Guid.Empty are flagged.
                        if (act.SingleEndPoint?.TargetId == Guid.Empty || act.SingleEndPoint == null)
                        {
                            result.Add(new ValidateResult("Start node must have a target"));
                        }
                        break;
                    case ActivityTypes.Workflow:
                        if (act.ActivitySettings?.IsDefault ?? true)
                        {
                            result.Add(new ValidateResult($"Process node '{act.Name}' has no processing profile specified"));
                        }
                        break;
                    case ActivityTypes.CompletionError:
                        if (act.ActivitySettings?.IsDefault ?? true)
                        {
                            result.Add(new ValidateResult($"Completion error node '{act.Name}' has no completion profile specified"));
                        }

                        // Any endpoint with a real target is an error, so a completion-error node
                        // can only end the flow.
                        if (act.EndPoints.Any(p => p.TargetId != Guid.Empty))
                        {
                            result.Add(new ValidateResult($"Completion error node '{act.Name}' cannot have outgoing endpoints"));
                        }
                        break;
                    case ActivityTypes.Ignore:
                        break;
                    case ActivityTypes.CompletionProcessed:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Each exception becomes a result with its message and stack trace, so one bad
                // node does not stop the other nodes from being validated.
                result.Add(new ValidateResult($"Error validating activity '{act.Name}' in RulesFlow: {ex.Message} - {ex.StackTrace}"));
            }
        }

        if (Activities.Count(p => p.ActivityType == ActivityTypes.CompletionError) > 1)
        {
            result.Add(new ValidateResult("Rules flow can only contain one completion error node"));
        }

        // All non-empty endpoint targets are collected. Duplicates are harmless, because the list
        // is only used for Contains.
        var targetIds = new List<Guid>();
        foreach (var act in Activities)
        {
            foreach (var endPoint in act.EndPoints)
            {
                if (endPoint.TargetId != Guid.Empty)
                    targetIds.Add(endPoint.TargetId);
            }
        }

        foreach (var act in Activities.Where(p => p.ActivityType != ActivityTypes.Import))
        {
            // For example, an Ignore node that no endpoint points at is reported, while an
            // unreached Workflow or CompletionError node is not.
            if (!targetIds.Contains(act.Id) && act.ActivityType != ActivityTypes.Workflow && act.ActivityType != ActivityTypes.CompletionError)
            {
                result.Add(new ValidateResult($"Node '{act.Name}' has no endpoints assigned to it"));
            }
        }

        return result;
    }

    public void StoreItems()
    {
        // "?.IsDefault == false" skips both null settings and default ones, and ToList takes a
        // snapshot before each container is called.
        Activities
            .Where(p => p.ActivitySettings?.IsDefault == false)
            .ToList()
            .ForEach(p => p.StoreItems());
    }

    public void UnStoreItems()
    {
        Activities
            .Where(p => p.ActivitySettings?.IsDefault == false)
            .ToList()
            .ForEach(p => p.UnStoreItems());
    }

    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        // Unlike the store methods, this filters on StoredActivitySettings and yields those stored
        // objects.
        foreach (var activity in Activities.Where(p => p.StoredActivitySettings?.IsDefault == false))
            yield return activity.StoredActivitySettings;
    }

    public bool HasComponentId(Guid id)
    {
        return Activities.Any(p => p.ActivitySettingsId == id);
    }

    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
        foreach (var activity in Activities)
        {
            // Every container that uses the old settings id is repointed, not only the first one.
            if (activity.ActivitySettingsId == oldId)
            {
                activity.ActivitySettingsId = newId;
            }
        }
    }
}
