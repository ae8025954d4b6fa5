using System.Linq;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    static Program()
    {
        // The script kinds are the folders of the scripting project as the scripting library lays
        // them out (Locators, ValidationRules, FieldFormatters, ...): the key is the folder name and
        // the template the folder's sample script, read from <exe>/Scripting/<template>.cs.
        ScriptKinds = ScriptTypeRegistry.All
            .Where(definition => definition.FolderName != null && !definition.IsError)
            .Select(definition => new ScriptKind(definition.FolderName, definition.FolderName, definition.DefaultName))
            .ToArray();
    }
}
