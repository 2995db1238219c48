using System.Collections.Generic;

namespace SolriRio.Core.PasswordManager.SuffixTrie
{
    /// <summary>
    /// One character of the trie. WordCount says how many times the word ending here was added.
    /// </summary>
    public sealed class TrieNode
    {
        internal TrieNode(char character, TrieNode? parent)
        {
            Character = character;
            Parent = parent;
        }

        public char Character { get; }
        public TrieNode? Parent { get; }
        public Dictionary<char, TrieNode> Children { get; } = new Dictionary<char, TrieNode>();
        public int WordCount { get; internal set; }
        public bool IsWord => WordCount > 0;

        /// <summary>The prefix this node ends.</summary>
        public string GetString()
        {
            var chars = new Stack<char>();
            for (var node = this; node.Parent is not null; node = node.Parent)
                chars.Push(node.Character);
            return new string(chars.ToArray());
        }
    }
}
