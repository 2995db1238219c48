/*
 * Stores words as paths of character nodes below an empty root, with each node linked to its
 * parent so words can be rebuilt and branches pruned upward. AddWord increments the end node's
 * counter, and the lookups walk GetTrieNode. The removals zero a counter or cut off a subtree, and
 * Prune then climbs toward the root dropping nodes that lead to no word.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolriRio.Core.PasswordManager.SuffixTrie
{
    /// <summary>A character trie of words; a word may be added more than once.</summary>
    sealed class Trie : ITrie
    {
        /// <summary>
        /// The root has no parent, which is what stops Prune and what RemovePrefix checks before
        /// detaching.
        /// </summary>
        private readonly TrieNode _root = new TrieNode('\0', null);

        public void AddWord(string word)
        {
            var node = _root;
            foreach (char c in word)
            {
                // Creates only the missing nodes: adding "ab" and then "abc" reuses the "a" and
                // "b" nodes and adds one for "c".
                if (!node.Children.TryGetValue(c, out var child))
                    node.Children[c] = child = new TrieNode(c, node);
                node = child;
            }
            // Counts repeats: adding "ck" twice leaves 2 here, and RemoveWord("ck") then returns
            // 2.
            node.WordCount++;
        }

        /// <summary>Removes every instance of the word and returns how many there were.</summary>
        public int RemoveWord(string word)
        {
            var node = GetTrieNode(word);
            if (node is null || !node.IsWord) return 0;
            int count = node.WordCount;
            node.WordCount = 0;
            // A node that still has children stays, as the path to longer words.
            Prune(node);
            return count;
        }

        public void RemovePrefix(string prefix)
        {
            var node = GetTrieNode(prefix);
            if (node is null) return;
            // An empty prefix ends at the root, which has no parent to detach from, so the whole
            // trie is emptied instead.
            if (node == _root)
            {
                Clear();
                return;
            }
            // Detaching the node drops its whole subtree, which holds every word under the prefix.
            node.Parent!.Children.Remove(node.Character);
            Prune(node.Parent);
        }

        public IEnumerable<string> GetWords() => GetWords(string.Empty);

        public IEnumerable<string> GetWords(string prefix)
        {
            var start = GetTrieNode(prefix);
            if (start is null) yield break;
            // Depth-first with an explicit stack, so the words come out unsorted.
            var pending = new Stack<TrieNode>();
            pending.Push(start);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node.IsWord) yield return node.GetString();
                foreach (var child in node.Children.Values) pending.Push(child);
            }
        }

        public bool HasWord(string word) => GetTrieNode(word)?.IsWord == true;

        public bool HasPrefix(string prefix) => GetTrieNode(prefix) is not null;

        /// <summary>The node that ends the prefix, or null when no word starts with it.</summary>
        public TrieNode? GetTrieNode(string prefix)
        {
            var node = _root;
            foreach (char c in prefix)
            {
                if (!node.Children.TryGetValue(c, out node))
                    return null;
            }
            return node;
        }

        public int WordCount(string word) => GetTrieNode(word)?.WordCount ?? 0;

        public ICollection<string> GetLongestWords()
        {
            var words = GetWords().ToList();
            // DefaultIfEmpty(0) keeps Max from throwing; an empty trie yields an empty list.
            int longest = words.Select(w => w.Length).DefaultIfEmpty(0).Max();
            return words.Where(w => w.Length == longest).ToList();
        }

        public ICollection<string> GetShortestWords()
        {
            var words = GetWords().ToList();
            int shortest = words.Select(w => w.Length).DefaultIfEmpty(0).Min();
            return words.Where(w => w.Length == shortest).ToList();
        }

        public void Clear() => _root.Children.Clear();

        /// <summary>
        /// Sums each unique word's repeat count: "ck" added twice and "uk" once gives 3, while
        /// UniqueCount gives 2.
        /// </summary>
        public int Count() => GetWords().Sum(WordCount);

        public int UniqueCount() => GetWords().Count();

        public TrieNode GetRootTrieNode() => _root;

        /// <summary>Drops nodes that no longer lead to a word.</summary>
        private void Prune(TrieNode node)
        {
            // Stops at the root, at a node that still ends a word, or at one that still has
            // children.
            while (node != _root && !node.IsWord && node.Children.Count == 0)
            {
                node.Parent!.Children.Remove(node.Character);
                node = node.Parent;
            }
        }
    }
}
