namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Marks the object that sends the service messages (the importer). No caller reads members
/// through this interface.
/// </summary>
public interface IMessageSender
{
}
