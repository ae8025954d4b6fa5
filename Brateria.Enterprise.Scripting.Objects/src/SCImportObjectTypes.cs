/*
 * Kinds of import source numbered zero to eight: file, folder, four file-group variants, Ews, Pst
 * and FileMsg.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SCImportObjectTypes
    {
        File = 0,
        Folder = 1,
        FileGroup = 2,
        FileGroupXml = 3,
        FileGroupScript = 4,
        FileGroupApi = 5,
        Ews = 6,
        Pst = 7,
        FileMsg = 8
    }
}
