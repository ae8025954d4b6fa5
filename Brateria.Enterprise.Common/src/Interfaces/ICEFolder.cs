namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A folder of an export destination: its content type and the folder below it.
/// </summary>
public interface ICEFolder
{
    ICEContentType ContentType { get; }

    ICEFolder Folder { get; }

    void RemoveChildFolder();
}
