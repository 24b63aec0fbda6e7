using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Hashes, label truncation, the throttled WWW request queue and the loaders that fall back from
/// the web to the cache folder and to the bundled resources, and folder work off the main thread.
/// Queued requests wait until Update finds a free slot; local (file://) ones go first. The
/// completion callbacks run on the main thread.
/// </summary>
public static class FentetecUtils {
	public static string FILE_URL_PREFIX = "file://";

	// Host of the WWWCallback and RunInThreadManager components.
	public static GameObject wwwgo;

	public static int wwwConcurrencyCount = 0;
	public static Queue<PendingWWWRequest> wwwLocalRequestQueue = new Queue<PendingWWWRequest>();
	public static Queue<PendingWWWRequest> wwwRemoteRequestQueue = new Queue<PendingWWWRequest>();

	private static int MAX_WWW_CONCURRENCY = 4;

	public static void Init() {
		if (!wwwgo) {
			wwwgo = new GameObject("wwwgo");
		}
	}

	// Called by Fentetec ten times a second.
	public static void Update() {
		while (wwwConcurrencyCount < MAX_WWW_CONCURRENCY) {
			PendingWWWRequest p;
			if (wwwLocalRequestQueue.Count > 0) {
				p = wwwLocalRequestQueue.Dequeue();
			} else if (wwwRemoteRequestQueue.Count > 0) {
				p = wwwRemoteRequestQueue.Dequeue();
			} else {
				break;
			}
			WWWCallback wwwcb = WWWCallback.InitAndAddComponent(wwwgo, p.url, p.form, delegate(WWW www) {
				if (p.onComplete != null) p.onComplete(www);
				return null;
			});
			if (p.onStart != null) p.onStart(wwwcb);
		}
	}

	//
	// Hashes and text
	//
	public static string Md5Sum(string s) {
		using (MD5 md5 = MD5.Create()) {
			return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
		}
	}

	public static string Md5SumFile(string p) {
		using (MD5 md5 = MD5.Create())
		using (FileStream fs = File.OpenRead(p)) {
			return ToHex(md5.ComputeHash(fs));
		}
	}

	private static string ToHex(byte[] hash) {
		StringBuilder sb = new StringBuilder();
		foreach (byte b in hash) {
			sb.Append(b.ToString("x2"));
		}
		return sb.ToString();
	}

	// The first n characters followed by "..." when s is longer than n.
	public static string TruncateString(string s, int n) {
		if (s == null || s.Length <= n) {
			return s;
		}
		return s.Substring(0, n) + "...";
	}

	//
	// Request queue
	//
	public static PendingWWWRequest QueueWWWCallback(string url, Action<WWW> cb) {
		return QueueWWWCallback(url, null, null, cb, false);
	}

	public static PendingWWWRequest QueueWWWCallback(string url, WWWForm form, Action<WWW> cb) {
		return QueueWWWCallback(url, form, null, cb, false);
	}

	// priority puts the request at the front of its queue instead of the back (the callers' bool:
	// false for soundset file downloads, true for the chapter list).
	public static PendingWWWRequest QueueWWWCallback(string url, WWWForm form, Action<WWWCallback> onStart, Action<WWW> cb, bool priority) {
		PendingWWWRequest p = new PendingWWWRequest(url, form, onStart, cb);
		if (url.StartsWith(FILE_URL_PREFIX)) {
			wwwLocalRequestQueue = Enqueue(wwwLocalRequestQueue, p, priority);
		} else {
			wwwRemoteRequestQueue = Enqueue(wwwRemoteRequestQueue, p, priority);
		}
		return p;
	}

	private static Queue<PendingWWWRequest> Enqueue(Queue<PendingWWWRequest> queue, PendingWWWRequest p, bool priority) {
		if (priority) {
			return new Queue<PendingWWWRequest>(new PendingWWWRequest[] { p }.Concat(queue));
		}
		queue.Enqueue(p);
		return queue;
	}

	// Drops a request that has not started yet; its callbacks are not called.
	public static void CancelQueuedWWWCallback(PendingWWWRequest p) {
		wwwLocalRequestQueue = new Queue<PendingWWWRequest>(wwwLocalRequestQueue.Where(r => r != p));
		wwwRemoteRequestQueue = new Queue<PendingWWWRequest>(wwwRemoteRequestQueue.Where(r => r != p));
	}

	//
	// Loaders with fallbacks. A web result is kept in the cache folder, in a file named by the
	// MD5 of its key, and the file is used when the web fails (or first, for the Cache* ones).
	//
	private static string CachePath(string key) {
		Directory.CreateDirectory(ChapterManager.CACHE_DIR);
		return ChapterManager.CACHE_DIR + Md5Sum(key);
	}

	private static void SaveToCache(string key, WWW www) {
		try {
			File.WriteAllBytes(CachePath(key), www.bytes);
		} catch (Exception e) {
			// the result is still handed on, only not kept
			Debug.LogWarning("FentetecUtils: could not cache " + www.url + ": " + e.Message);
		}
	}

	// The web; if it fails, the cached copy; if there is none, the failed WWW (its error set).
	public static void WWWElseFile(string url, WWWForm form, string key, Func<WWW, Texture> cb) {
		QueueWWWCallback(url, form, delegate(WWW www) {
			if (string.IsNullOrEmpty(www.error)) {
				SaveToCache(key, www);
				cb(www);
				return;
			}
			string path = CachePath(key);
			if (File.Exists(path)) {
				Debug.Log("WWWElseFile: " + www.error + ": using the cached copy of " + url);
				QueueWWWCallback(FILE_URL_PREFIX + path, null, delegate(WWW cached) { cb(cached); });
			} else {
				cb(www);
			}
		});
	}

	public static void WWWElseFileElseResourceStringReader(string url, WWWForm form, string key, string resource, Action<StringReader> cb) {
		WWWElseFileElseResourceStringReader(url, form, key, resource, cb, false);
	}

	// The web, else the cached copy, else the TextAsset at resource; null when all fail.
	// priority as in QueueWWWCallback.
	public static void WWWElseFileElseResourceStringReader(string url, WWWForm form, string key, string resource, Action<StringReader> cb, bool priority) {
		QueueWWWCallback(url, form, null, delegate(WWW www) {
			if (string.IsNullOrEmpty(www.error)) {
				SaveToCache(key, www);
				cb(new StringReader(www.text));
				return;
			}
			Debug.Log("WWWElseFileElseResourceStringReader: " + www.error + ": falling back for " + url);
			string path = CachePath(key);
			if (File.Exists(path)) {
				cb(new StringReader(File.ReadAllText(path)));
				return;
			}
			if (!string.IsNullOrEmpty(resource)) {
				TextAsset asset = Resources.Load(resource) as TextAsset;
				if (asset != null) {
					cb(new StringReader(asset.text));
					return;
				}
			}
			cb(null);
		}, priority);
	}

	// The cached copy if there is one, else the web (kept in the cache when it succeeds). The
	// callback gets the WWW either way; a failed one has its error set.
	public static void CacheElseWWW(string url, Func<WWW, Texture> cb) {
		string path = CachePath(url);
		if (File.Exists(path)) {
			QueueWWWCallback(FILE_URL_PREFIX + path, null, delegate(WWW www) { cb(www); });
			return;
		}
		QueueWWWCallback(url, null, delegate(WWW www) {
			if (string.IsNullOrEmpty(www.error)) {
				SaveToCache(url, www);
			}
			cb(www);
		});
	}

	// The cached copy, else the web, else the Texture2D at resource; null when all fail. A local
	// (file://) url is read as it is, without the cache, so an updated file is seen.
	public static void CacheElseWWWElseResourceTexture(string url, string resource, Action<Texture2D> cb) {
		bool local = url.StartsWith(FILE_URL_PREFIX);
		string path = CachePath(url);
		bool cached = !local && File.Exists(path);
		QueueWWWCallback(cached ? FILE_URL_PREFIX + path : url, null, delegate(WWW www) {
			if (string.IsNullOrEmpty(www.error)) {
				if (!local && !cached) {
					SaveToCache(url, www);
				}
				cb(www.texture);
				return;
			}
			cb(Resources.Load(resource) as Texture2D);
		});
	}

	//
	// Folder work off the main thread: cb gets the exception, or null on success, on the main
	// thread.
	//
	public static void AsyncDelete(string p, Action<object> cb) {
		RunInThread(delegate() { Directory.Delete(p, true); }, cb);
	}

	public static void AsyncMove(string a, string b, Action<object> cb) {
		RunInThread(delegate() { Directory.Move(a, b); }, cb);
	}

	private static void RunInThread(Action work, Action<object> cb) {
		RunInThreadManager manager = wwwgo.AddComponent<RunInThreadManager>();
		manager.func = delegate() {
			try {
				work();
				return null;
			} catch (Exception e) {
				return e;
			}
		};
		manager.onFinished = cb;
	}
}
