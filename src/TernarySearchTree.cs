using System.Collections.Generic;

namespace TernarySearchTree
{
  /// <summary>
  /// String-keyed ternary search tree. A key may hold several values and a value may sit under
  /// several keys; Search(prefix) gives every value whose key starts with prefix, each once, in key
  /// order.
  /// </summary>
  public class TernaryTree<T>
  {
    private class Node
    {
      public char c;
      public Node lo, eq, hi;
      public List<T> values;
    }

    private Node root;

    public virtual void Add(string key, T value)
    {
      root = Insert(root, key, 0, value);
    }

    /// <summary>
    /// Throws KeyNotFoundException when no key starts with prefix.
    /// </summary>
    public virtual IEnumerable<T> Search(string prefix)
    {
      List<T> found = new List<T>();
      HashSet<T> seen = new HashSet<T>();

      if (string.IsNullOrEmpty(prefix))
      {
        Collect(root, found, seen);
      }
      else
      {
        // Find the node of the prefix's last character.
        Node current = root;
        int i = 0;
        while (current != null)
        {
          if (prefix[i] < current.c)
          {
            current = current.lo;
          }
          else if (prefix[i] > current.c)
          {
            current = current.hi;
          }
          else if (i < prefix.Length - 1)
          {
            current = current.eq;
            i++;
          }
          else
          {
            break;
          }
        }

        if (current != null)
        {
          AddValues(current, found, seen);
          Collect(current.eq, found, seen);
        }
      }

      if (found.Count == 0)
      {
        throw new KeyNotFoundException("No key starts with '" + prefix + "'");
      }
      return found;
    }

    public virtual void Clear()
    {
      root = null;
    }

    // Returns the subtree under node with value added at key's node (from character i on).
    private Node Insert(Node node, string key, int i, T value)
    {
      if (node == null)
      {
        node = new Node { c = key[i] };
      }

      if (key[i] < node.c)
      {
        node.lo = Insert(node.lo, key, i, value);
      }
      else if (key[i] > node.c)
      {
        node.hi = Insert(node.hi, key, i, value);
      }
      else if (i < key.Length - 1)
      {
        node.eq = Insert(node.eq, key, i + 1, value);
      }
      else
      {
        if (node.values == null)
        {
          node.values = new List<T>();
        }
        node.values.Add(value);
      }
      return node;
    }

    // Every value in the subtree under node, lo before eq before hi (key order).
    private void Collect(Node node, List<T> found, HashSet<T> seen)
    {
      if (node == null)
      {
        return;
      }
      Collect(node.lo, found, seen);
      AddValues(node, found, seen);
      Collect(node.eq, found, seen);
      Collect(node.hi, found, seen);
    }

    private void AddValues(Node node, List<T> found, HashSet<T> seen)
    {
      if (node.values == null)
      {
        return;
      }
      foreach (T value in node.values)
      {
        if (seen.Add(value))
        {
          found.Add(value);
        }
      }
    }
  }
}
