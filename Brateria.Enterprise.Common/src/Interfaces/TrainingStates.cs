namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Training state of an extraction result. The portal, the validation preview, the validator and
/// the trainer each name the five states their own way: Extracted (not trained), HasBeenTrained
/// (found by a trained template), CanBeTrained (to be trained), AwaitingTraining (stored zone to
/// be removed) and NeverExtract (the field is never extracted; the trainer stores the
/// prevent-extraction marker).
/// </summary>
public enum TrainingStates
{
    Extracted = 0,
    HasBeenTrained = 1,
    CanBeTrained = 2,
    AwaitingTraining = 3,
    NeverExtract = 4
}
