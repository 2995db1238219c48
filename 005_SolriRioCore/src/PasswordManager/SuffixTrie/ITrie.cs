using System.Collections.Generic;

namespace SolriRio.Core.PasswordManager.SuffixTrie
{
    /// <summary>
    /// It has no access modifier, so this interface is internal to its assembly. A word can be held
    /// more than once, which is why Count and UniqueCount can differ and WordCount reports
    /// instances of a single word.
    /// </summary>
    interface ITrie
    {
        /* Methods */

        /* Add a word to the dictionary */
        void AddWord(string word);

        /* Remove a word from the dictionary */
        int RemoveWord(string word);

        /* Remove words with a prefix */
        void RemovePrefix(string prefix);

        /* Get the words in the trie */
        IEnumerable<string> GetWords();

        /* Get the words in the trie given a prefix */
        IEnumerable<string> GetWords(string prefix);

        /* Check if the word exists in the trie */
        bool HasWord(string word);

        /* Check if the prefix exists in the trie */
        bool HasPrefix(string prefix);

        /*
         * Get the trie node for a prefix. The trie node has reference to it's
         * children in the trie. This allow us to create a search view.
         */
        TrieNode GetTrieNode(string prefix);

        /* Get the number of instances of a word from the trie */
        int WordCount(string word);

        /* Get the longest words */
        ICollection<string> GetLongestWords();

        /* Get the shortest words */
        ICollection<string> GetShortestWords();

        /* Delete all words in the trie */
        void Clear();

        /* Count all the words (not unique) */
        int Count();

        /* Count all the unique words */
        int UniqueCount();

        /* Get the root node of the trie */
        TrieNode GetRootTrieNode();
    }
}
