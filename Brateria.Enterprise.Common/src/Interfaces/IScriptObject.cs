namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A settings object whose name is also the class name of its script. NameNoScriptUpdate renames
/// it without rewriting the script.
/// </summary>
public interface IScriptObject
{
    string NameNoScriptUpdate { set; }
}
