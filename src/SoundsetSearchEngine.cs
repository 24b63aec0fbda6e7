/*
 * Builds a keyword index of soundsets and answers lookups against it. AddSoundset starts a
 * coroutine that indexes the title, moods, elements and sample titles one keyword per frame, and
 * Find passes the lowercased key to the tree's search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;


[System.Serializable]
public class SoundsetSearchEngine : MonoBehaviour  {

  private TernarySearchTree.TernaryTree<ChapterOptions> searchDict = new TernarySearchTree.TernaryTree<ChapterOptions>();
  private List<ChapterOptions> nullResult = new List<ChapterOptions>();

  /// <summary>
  /// Yields after each keyword, so a large soundset is spread over many frames and Find may miss it
  /// until the coroutine ends.
  /// </summary>
  private IEnumerator UpdateSoundset(ChapterOptions co)
  {
    AddKeywordToIndex(co.Title, co);
    yield return null;
    foreach (string s in co.Moods)
    {
      AddKeywordToIndex(s, co);

      yield return null; //more granular coroutine mode, less adding responsiveness, more stable FPS
    }

    foreach (string e in co.Elements)
    {
      AddKeywordToIndex(e, co);

      yield return null;
    }

    if (co.chapter != null)
    {
      foreach (SoundSample snd in co.chapter.Samples)
      {
        AddKeywordToIndex(snd.Title, co);
        yield return null;
      }
    }
    PrivoDor.lastSoundsetSearchTerm = "";
  }

  public virtual void Clear()
  {
    searchDict.Clear();
  }

  private void AddKeyToIndex(string key, ChapterOptions co)
  {
    searchDict.Add(key, co);
  }

  /// <summary>
  /// Example: "rain" adds "rain", "ain" and "in" but not the one-letter "n"; suffixes that start
  /// with punctuation or a space are skipped.
  /// </summary>
  private void AddKeywordToIndex(string keyword, ChapterOptions co)
  {
    keyword = keyword.ToLower();
    for (int i = 0; i <= keyword.Length - 2; i++) //index every suffix, e.g. "testing" is found in "$testing"
    {
      string sub = keyword.Substring(i);
      if (!char.IsLetterOrDigit(sub[0])) //dont index suffixes with non alphanumeric starting characters
      {
        continue;
      }

      AddKeyToIndex(sub, co);

    }
  }

  public virtual void AddSoundset(ChapterOptions co)
  {
    StartCoroutine(UpdateSoundset(co));
  }

  public virtual List<ChapterOptions> Find(string key)
  {
    try
    {
      // A KeyNotFoundException from the search returns the empty nullResult list.
      return searchDict.Search(key.ToLower()).ToList();
    }
    catch (KeyNotFoundException)
    {
      return nullResult;
    }
  }


}
