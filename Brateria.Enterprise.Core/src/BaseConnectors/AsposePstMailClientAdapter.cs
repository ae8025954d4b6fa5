/*
 * Puts the PST storage library behind the IPstMailClient, IPstFolderInfo and IPstMessageInfo
 * interfaces. Folders and messages leave this file wrapped in small classes that keep the native
 * object. Every operation that takes them back unwraps them again, so handles work only with this
 * implementation. The client owns the open storage and disposes it with itself. Message reads go
 * through ExtractMapiMessage, with MailMessage conversion and attachment counts built on top of
 * it.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Tools.Search;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Wraps Aspose.Email.Storage.Pst to conform to IPstMailClient.
/// This is the ONLY place in the system that may reference Aspose PST types.
/// </summary>
internal sealed class AsposePstMailClient : IPstMailClient
{
    private readonly PersonalStorage _storage;

    internal AsposePstMailClient(PersonalStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// A new wrapper is made on each read, so two reads give different objects over the same root
    /// folder.
    /// </summary>
    public IPstFolderInfo RootFolder => new AsposePstFolderInfo(_storage.RootFolder);

    public MailMessage ExtractMailMessage(IPstMessageInfo msgInfo)
    {
        var mapi = ExtractMapiMessage(msgInfo);
        return mapi.ToMailMessage(new MailConversionOptions());
    }

    public MapiMessage ExtractMapiMessage(IPstMessageInfo msgInfo)
    {
        return _storage.ExtractMessage(Unwrap(msgInfo));
    }

    public int GetAttachmentCount(IPstMessageInfo msgInfo)
    {
        // The whole message is extracted just to read its attachment count, and each call repeats
        // the extraction.
        var mapi = ExtractMapiMessage(msgInfo);
        return mapi.Attachments.Count;
    }

    public void MoveItem(IPstMessageInfo msgInfo, IPstFolderInfo destinationFolder)
    {
        // Both the message and the destination must be wrappers from this file, or Unwrap throws
        // before the storage is touched.
        _storage.MoveItem(Unwrap(msgInfo), Unwrap(destinationFolder));
    }

    public void Dispose()
    {
        _storage.Dispose();
    }

    // ------------------------------------------------------------------
    // Internal unwrap helpers
    // ------------------------------------------------------------------

    private static MessageInfo Unwrap(IPstMessageInfo info)
    {
        // Null, or a handle from any other IPstMessageInfo implementation, fails the pattern match
        // and throws InvalidOperationException.
        if (info is not AsposePstMessageInfo wrapper)
            throw new InvalidOperationException("PST message info must originate from the active PST client.");
        return wrapper.Native;
    }

    private static FolderInfo Unwrap(IPstFolderInfo info)
    {
        if (info is not AsposePstFolderInfo wrapper)
            throw new InvalidOperationException("PST folder info must originate from the active PST client.");
        return wrapper.Native;
    }
}

/// <summary>
/// Wraps Aspose FolderInfo to conform to IPstFolderInfo.
/// </summary>
internal sealed class AsposePstFolderInfo : IPstFolderInfo
{
    internal FolderInfo Native { get; }

    internal AsposePstFolderInfo(FolderInfo native)
    {
        Native = native;
    }

    public string DisplayName => Native.DisplayName;

    public bool HasSubFolders => Native.HasSubFolders;

    public IEnumerable<IPstFolderInfo> GetSubFolders()
        => Native.GetSubFolders().Select(f => new AsposePstFolderInfo(f));

    public IEnumerable<IPstMessageInfo> GetContents(MailQuery query)
        => Native.GetContents(query).Select(m => new AsposePstMessageInfo(m));

    public IEnumerable<IPstMessageInfo> GetContents()
        => Native.GetContents().Select(m => new AsposePstMessageInfo(m));

    public IEnumerable<IPstMessageInfo> EnumerateMessages()
        => Native.EnumerateMessages().Select(m => new AsposePstMessageInfo(m));

    public void DeleteChildItem(byte[] entryId) => Native.DeleteChildItem(entryId);

    public void AddMessage(MapiMessage message) => Native.AddMessage(message);
}

/// <summary>
/// Wraps Aspose MessageInfo to conform to IPstMessageInfo.
/// </summary>
internal sealed class AsposePstMessageInfo : IPstMessageInfo
{
    internal MessageInfo Native { get; }

    internal AsposePstMessageInfo(MessageInfo native)
    {
        Native = native;
    }

    public string EntryIdString => Native.EntryIdString;
    public byte[] EntryId => Native.EntryId;
    public string Subject => Native.Subject;
    public string SenderRepresentativeName => Native.SenderRepresentativeName;
    public string? DisplayTo => Native.DisplayTo;
    public string? DisplayCC => Native.DisplayCC;
}
