/*
 * Trie node keyed by word; PhraseId stays -1 unless a phrase ends here.
 */
namespace Brateria.Enterprise.Activities.Extraction;

public class Node
{
    public int PhraseId = -1;
    public Dictionary<string, Node> Children = new Dictionary<string, Node>();


    public Node() { }
    public Node(int id)
    {
        PhraseId = id;
    }
}
