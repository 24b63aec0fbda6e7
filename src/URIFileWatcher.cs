using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Link requests dropped as files into watchPath by other programs (the file-based alternative to
/// URIServer). A file holds one link as ChapterManager.GetURI writes it, e.g.
/// "fentetec-fantasy:moods/ID/play/"; the callback gets its request path, "/moods/ID/play/", and
/// the file is removed.
/// </summary>
[Serializable]
public class URIFileWatcher : MonoBehaviour
{
   public string watchPath;

   // Seconds between two looks at the folder.
   float pollInterval = 0.5f;

   public virtual void ProcessExisting(Action<object> cb)
   {
      // Oldest first, so requests are handled in the order they were dropped.
      string[] files = Directory.GetFiles(watchPath)
         .OrderBy(f => File.GetLastWriteTimeUtc(f))
         .ThenBy(f => f, StringComparer.Ordinal)
         .ToArray();
      foreach (string file in files)
      {
         string link;
         try
         {
            link = File.ReadAllText(file);
            File.Delete(file);
         }
         catch (IOException)
         {
            // still being written by its sender: taken on a later look
            continue;
         }
         cb(RequestPath(link.Trim()));
      }
   }

   public virtual IEnumerator StartWatching(Action<object> cb)
   {
      while (true)
      {
         yield return new WaitForSeconds(pollInterval);
         ProcessExisting(cb);
      }
   }

   // Drops the scheme (and the host of a link of the link server), keeping the path that
   // ChapterManager.ProcessUriRequest matches.
   static string RequestPath(string link)
   {
      string path = Regex.Replace(link, @"^[A-Za-z][A-Za-z0-9+.\-]*:(//[^/]*)?", "");
      if (!path.StartsWith("/"))
      {
         path = "/" + path;
      }
      return path;
   }
}
