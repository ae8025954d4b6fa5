/*
 * Stores word-separated phrases in a trie of Node objects and walks a text through it word by
 * word, collecting the ids of the phrases it reaches.
 */
namespace Brateria.Enterprise.Activities.Extraction;

public class TrieSearch
{
    /// <summary>
    /// Creates missing child nodes along the phrase's words and stamps phraseId on the last one;
    /// adding the same phrase again overwrites its id.
    /// </summary>
    void addPhrase(ref Node root, string phrase, int phraseId)
    {
        Node current = root;

        // Split() breaks on whitespace and keeps empty entries, so repeated spaces become "" keys.
        string[] WordIds = phrase.Split();

        for (int i = 0; i < WordIds.Length; i++)
        {
            if (!current.Children.ContainsKey(WordIds[i]))
            {
                current.Children.Add(WordIds[i], new Node());
            }

            current = current.Children[WordIds[i]];

            if (i == (WordIds.Length - 1))
            {
                current.PhraseId = phraseId;
            }
        }
    }


    void findPhrases(ref Node root, string textBody)
    {
        Node current = root;
        List<int> phraseIdsFound = new List<int>();

        string[] WordIds = textBody.Split();

        int i = 0;
        while (i < WordIds.Length)
        {
            if (current.Children.ContainsKey(WordIds[i]))
            {
                current = current.Children[WordIds[i]];
                i++;
            }
            else
            {
                // The walk stops at the first mismatch, so only the deepest node reached is
                // checked for a phrase id.
                if (current.PhraseId != -1)
                {
                    phraseIdsFound.Add(current.PhraseId);
                }

                if (current == root)
                {
                    i++;
                }
                else
                {
                    // i is left unchanged, so the failed word is tried again from the root.
                    current = root;
                    //reset check node and try from failed character again
                }
            }
        }
        // Records a phrase that ends exactly at the end of the text.
        if (current.PhraseId != -1)
        {
            phraseIdsFound.Add(current.PhraseId);
        }
    }
}
