/*
 * Manages one audio sample of a chapter: it works out where the sample's file lives, loads it
 * through a queued request (keeping a disk copy when loading from the web), turns the loaded data
 * into an AudioClip, and tracks the ActiveSound instances playing it. Init must run first, because
 * the path, bundling and streaming checks all read the chapter it stores and activeSounds is
 * created there. getClip gives a clip to each new ActiveSound, building it through makeClip,
 * preload and postMakeClip when it is missing. releaseClip frees the clips once no ActiveSound
 * remains, and the amplitude and time queries read the same activeSounds list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


[Serializable]
public class SoundSample : EventBase {

  public List<System.Object> amplitudes = new List<System.Object>();
	
	public bool addWaitToRTI;
  public string Attribution;
  public Category Category;
  public DateTime Created;
  /// <summary>
  /// Init compares this with 10 * 1000, so a Duration of 12000 makes the sample stream and 10000
  /// does not.
  /// </summary>
  public int Duration;
  public string Extension;
  public string IconFile;
  public bool Is3d;
  public string Notes;
  public Tag[] Tags;
  public string Title;
  public DateTime Updated;
  public string Uuid;
	/// <summary>
	/// When non-empty, FilePath returns this instead of the chapter path, and Init takes Extension
	/// from it.
	/// </summary>
	public string FilePathOverride;
	public string ReverbPresetOverride;
	
	/// <summary>
	/// preload reads from here when it does not use a local file.
	/// </summary>
	public string URL;
	/// <summary>
	/// Compared with wwwVersionString and with the cached .hash file to decide whether loaded data
	/// is current.
	/// </summary>
	public string VersionString;
  
  // non JSON
  private Chapter chapter;
	private bool stream;
	/// <summary>
	/// Holds the last successful download; IsPreloaded and GetMemoryUsage read it, and postMakeClip
	/// needs it to build a clip.
	/// </summary>
	private WWW www;
	/// <summary>
	/// Set to VersionString when a load starts, before the request completes.
	/// </summary>
	private string wwwVersionString;
	/// <summary>
	/// Two slots; getClip moves to the other slot for a stream that is already playing, so the new
	/// clip does not replace the one in use.
	/// </summary>
	private AudioClip[] clips = new AudioClip[2];
	private int currentClip;
	private List<ActiveSound> activeSounds;
	/// <summary>
	/// Largest summed effective amplitude seen so far; it only grows, and GetEffectiveAmplitude
	/// scales against it.
	/// </summary>
	protected float maxAmplitude;
	
	/// <summary>
	/// Example: Uuid "abc" with Extension "ogg" gives the chapter folder plus "/a/abc.ogg".
	/// </summary>
	string FilePath() {
		if (!String.IsNullOrEmpty(FilePathOverride)) {
			return FilePathOverride;
		}
		string dir = chapter.chapterOptions.folder()+"/a/";
		return dir+Uuid+"."+Extension;
	}
	
	/// <summary>
	/// Resources path for bundled chapters; makeClip appends Uuid with no extension.
	/// </summary>
	string AudioDirectory() {
		return ChapterManager.BUNDLED_DATA_DIR+chapter.Slug+"/a/";
	}
	
	/// <summary>
	/// Stores the chapter, creates activeSounds only once so repeat calls keep existing entries,
	/// takes Extension from an override path and decides streaming. With preload true it starts a
	/// load unless this version was already requested.
	/// </summary>
	public virtual void Init(Chapter chapter, bool preload) {
		this.chapter = chapter;
			
		if (activeSounds == null) {
			activeSounds = new List<ActiveSound>();
		}
		
		if (!String.IsNullOrEmpty(FilePathOverride)) {
			this.Extension = "";
			// Takes the last dot-separated piece, lowercased: "Music/Theme.OGG" gives "ogg"; a
			// path with no dot gives the whole path.
			var parts = this.FilePathOverride.Split(new char[] {'.'});
			if (parts.Length > 0) {
				this.Extension = parts[parts.Length-1].ToLower();
			}
			Debug.Log("SoundSample::Init FilePathOverride="+this.FilePathOverride+", ext="+this.Extension);
		}
		
		this.stream = this.Duration > 10 * 1000;
		
		if (preload) {
	    // Skips the load when wwwVersionString already equals VersionString.
	    if (String.IsNullOrEmpty(wwwVersionString) || VersionString != wwwVersionString) {
	      Debug.Log("SoundSample::Init: preloading "+Title);
				this.preload(() => {
					Debug.Log("SoundSample::Finished preloading sample "+Title);
				}, true);
			}
		}
	}
	
	public virtual void Init(Chapter chapter) {
		this.Init(chapter, false);
	}
	
	public virtual Chapter GetChapter() {
		return this.chapter;
	}
	
	public virtual bool IsPlaying() {
		foreach (var activeSound in this.activeSounds) {
			if (activeSound.audioSource.isPlaying) {
				return true;
			}
		}
		return false;
	}
	
	public virtual bool IsPreloaded() {
		return this.www != null;
	}
	
	public virtual int GetMemoryUsage() {
		return this.www == null? 0 : this.www.bytesDownloaded;
	}
	
	public virtual List<ActiveSound> GetActiveSounds() {
		return this.activeSounds;
	}
	
	/// <summary>
	/// A null clip matches every active sound; a clip limits the sum to sounds playing that clip.
	/// The sum is capped at 1, so two sounds at 0.7 return 1.
	/// </summary>
	public virtual float GetAmplitude(AudioClip clip) {
		float amplitude = 0;
		foreach (var activeSound in this.activeSounds) {
			if (clip && activeSound.audioSource.clip != clip) {
				continue;
			}
			if (activeSound.audioSource.isPlaying) {
				amplitude += activeSound.GetAmplitude();
			}
		}
		
		return Math.Min(amplitude, 1);
	}
	
	public virtual float GetAmplitude() {
		return this.GetAmplitude(null);
	}
	
	/// <summary>
	/// An entry takes precedence and its own estimate is returned; otherwise the longest time left
	/// among matching playing sounds, measured against Time.fixedTime, or 0 when none plays.
	/// </summary>
	public virtual float GetTimeRemaining(PlaylistEntry entry, AudioClip clip) {
		var max = 0.0f;
		if (entry != null) {
			return entry.GetTimeRemaining();
		}
		foreach (var activeSound in this.activeSounds) {
			if (clip && activeSound.audioSource.clip != clip) {
				continue;
			}
			if (activeSound.audioSource.isPlaying) {
				var delta = activeSound.expectedEnd - Time.fixedTime;
				if (delta > max) {
					max = delta;
				}
			}
		}
		return max;
	}
	
	public virtual float GetTimeRemaining(PlaylistEntry entry) {
		return this.GetTimeRemaining(entry, null);
	}
	
	public virtual float GetTimeRemaining(AudioClip clip) {
		return this.GetTimeRemaining(null, clip);
	}
	
	public virtual float GetTimeRemaining() {
		return this.GetTimeRemaining(null, null);
	}
		
	/// <summary>
	/// Sums the effective amplitudes of playing sounds that match both filters, raises maxAmplitude
	/// to that sum if it is larger, and returns (sum/max)^0.2. Example: max 2 and sum 0.5 give
	/// 0.25^0.2 ≈ 0.76. Returns 0 until some call has seen a nonzero sum.
	/// </summary>
	public virtual float GetEffectiveAmplitude(PlaylistEntry entry, AudioClip clip) {
		float amplitude = 0;
		foreach (var activeSound in this.activeSounds) {
			if (entry != null && activeSound.playlistItem != entry) {
				continue;
			}
			if (clip && activeSound.audioSource.clip != clip) {
				continue;
			}
			if (activeSound.audioSource.isPlaying) {
				amplitude += activeSound.GetEffectiveAmplitude();
			}
		}
		
		if (amplitude > this.maxAmplitude) {
			this.maxAmplitude = amplitude;
		}
		if (this.maxAmplitude > 0) {
			return Mathf.Pow(amplitude/this.maxAmplitude, 0.2f);
		} else {
			return 0;
		}
	}
	
	public virtual float GetEffectiveAmplitude(PlaylistEntry entry) {
		return this.GetEffectiveAmplitude(entry, null);
	}
	
	public virtual float GetEffectiveAmplitude(AudioClip clip) {
		return this.GetEffectiveAmplitude(null, clip);
	}
	
	public virtual float GetEffectiveAmplitude() {
		return this.GetEffectiveAmplitude(null, null);
	}
	
	/// <summary>
	/// Maps Extension to an AudioType (anything unlisted becomes UNKNOWN), destroys the clip
	/// already in the current slot for non-bundled chapters, and builds a new one from www with the
	/// Is3d and stream flags.
	/// </summary>
	public virtual void postMakeClip(Action callback) {
    AudioType format = AudioType.UNKNOWN;
		// A failed load leaves no clip; the callback still runs, so the sound goes on without one.
		if (this.www == null) {
			if (callback != null) {
				callback();
			}
			return;
		}
		switch(this.Extension) {
			case "ogg":
			case "lordemex":
				format = AudioType.VORBIS;
				break;
			case "mp3":
			case "lordemex3":
				format = AudioType.MPEG;
				break;
			case "wav":
			case "syrinv":
				format = AudioType.WAV;
				break;
			default:
				format = AudioType.UNKNOWN;
				break;
		}
		if (Fentetec.DEBUG) {
			Debug.Log("postMakeClip: title="+this.Title+", format="+format+", Is3d="+this.Is3d+", duration="+this.Duration+", stream="+this.stream+", path="+this.FilePath()+", currentClip="+this.currentClip);
		}
		if (clips[currentClip]) {
			Debug.Log("postMakeClip: disposing of existing clip for "+this.Title);
			if (!chapter.isBundled) {
				GameObject.Destroy(clips[currentClip]);
			}
		}
		clips[currentClip] = www.GetAudioClip(this.Is3d, this.stream, format);
		if (callback != null) {
			callback();
		}
	}
	
	/// <summary>
	/// Returns true only when a request is queued; the callback and the "preloaded" event then run
	/// after it finishes, whether or not it failed. Returns false with no load for bundled
	/// chapters, for streams at start-up, and when the current version is already held; in that
	/// last case the callback runs only if the download is done.
	/// </summary>
	public virtual bool preload(Action callback, bool initial) {
	  if (this.chapter.isBundled) {
	  	return false;
		}
	  if (!Fentetec.ShouldLoadFromWeb() && initial && this.stream) {
	  	// don't preload streams at start
	  	return false;
	  }
	  if (!this.stream && this.www != null && this.wwwVersionString == this.VersionString) {
			// non-streams that are already loaded and current are not loaded again
			if (this.www.isDone) {
				if (callback != null) {
					callback();
				}
			}
			return false;
		}
		if (this.stream) {
			Debug.Log("SoundSample: "+this.Title+": streaming="+this.stream+": preloading...");
		}
		// Recorded before the request finishes, so Init treats a second call for the same version
		// as already loaded.
		this.wwwVersionString = this.VersionString;
    string baseUrl = FentetecUtils.FILE_URL_PREFIX;
    var load_from_file = true;
    var filePath = "";
    filePath = baseUrl+this.FilePath();
    // Backslashes become forward slashes so a Windows path forms a valid file URL.
    filePath = filePath.Replace("\\", "/");

    if (Fentetec.ShouldLoadFromWeb()) { // force load from web, typically for desktop editor
    	// check if we already have a file locally with the correct name
    	load_from_file = false;

    	// convert the path into an MD5 hash, and append the file extension. This is what we'll save the file as.
    	var localBasename = FentetecUtils.Md5Sum(this.FilePath()+Auth.UUID())+"."+this.Extension;

    	var localMediaPath = Fentetec.editorMediaDir + localBasename;
    	var localHashPath = localMediaPath + ".hash";
    	if (File.Exists(localMediaPath)) {
    		// If it exists locally, we still need to check whether it's been updated so that we get
    		// the correct version
    		load_from_file = true;
    		filePath = baseUrl + localMediaPath;

    		// Only the initial load checks the .hash file; later loads use any cached file,
    		// whatever its version.
    		if (initial && File.Exists(localHashPath) && File.ReadAllText(localHashPath) != this.VersionString ) {
    			load_from_file = false;
    			Debug.Log("preload: locally cached file "+localMediaPath+" not current, reloading");
    		}
    	}
    	if (initial && this.stream && load_from_file) {
    		// don't preload streams at start, but do update locally cached ones
    		return false;
    	}
	  }

    // Web loads use URL directly; otherwise filePath stays the file URL built above.
    if (!load_from_file) filePath = URL;
    Debug.Log("preload: loading from URL: "+filePath);

  	DateTime wwwLoadStartTime = DateTime.Now;
    FentetecUtils.QueueWWWCallback(filePath, null, (www) => {
      
        if (string.IsNullOrEmpty(www.error)) {
          // save the web request to the application data directory, so that we can
          // load things without needing to hit the server
					if (!load_from_file) {
			      var localBasename = FentetecUtils.Md5Sum(this.FilePath()+Auth.UUID())+"."+this.Extension;

		      	var localMediaPath = Fentetec.editorMediaDir + localBasename;
		      	var localHashPath = localMediaPath + ".hash";
	          var stream = new FileStream(localMediaPath, FileMode.Create);
	          stream.Write(www.bytes, 0, www.bytes.Length);
	          stream.Close();
		        File.WriteAllText (localHashPath, this.VersionString);
				  }
					// The earlier download is disposed before it is replaced; on an error the old
					// www stays.
					if (this.www != null) {
						Debug.Log("SoundSample: "+this.Title+": streaming="+this.stream+": disposing of existing www instance...");
						this.www.Dispose();
					}
	        this.www = www;
        } else {
        	Debug.Log("preload: error loading file...");
          Debug.Log(www.error);
        }

        var wwwLoadTime = (int)(DateTime.Now - wwwLoadStartTime).TotalMilliseconds;
        Debug.Log("preload: took "+wwwLoadTime+"ms to load from URL: "+filePath);

	      if (callback != null) {
	        callback();
	      }
	      this.Emit("preloaded");
      });
    return true;
	}
	
	// used on first load, to avoid streams
	public virtual bool preload() {
		return this.preload(null, true);
	}

	/// <summary>
	/// Disposes the download and destroys both clips, leaving IsPreloaded false; does nothing for
	/// bundled chapters.
	/// </summary>
	public virtual void unload() {
		if (this.chapter.isBundled) {
			return;
		}
		if (this.www != null) {
			this.www.Dispose();			
			this.www = null;
		}
		
		for (var i = 0; i < this.clips.Length; i++) {
			var clip = this.clips[i];
			if (clip) {
				if (chapter.isBundled) {
					Resources.UnloadAsset(clip);
				} else {
					GameObject.Destroy(clip);
				}
				this.clips[i] = null;
			}
		}
	}

	/// <summary>
	/// Bundled chapters load at once from Resources. Others go through preload with initial false,
	/// so streams load too, and postMakeClip then builds the clip.
	/// </summary>
	public virtual void makeClip(Action callback) {
		if (chapter.isBundled) {
      this.clips[this.currentClip] = (AudioClip)Resources.Load(this.AudioDirectory()+this.Uuid, typeof(AudioClip));
			if (callback != null) callback();
		} else {
			this.preload(() => {
				this.postMakeClip(callback);
			}, false);
		}
	}

	/// <summary>
	/// For a stream already playing, moves to the other slot first: currentClip 0 becomes 1. The
	/// ActiveSound joins activeSounds only once the clip step is done, just before the callback
	/// gets the clip, which may be null if loading failed.
	/// </summary>
	public virtual void getClip(ActiveSound aSnd, Action<AudioClip> callback) {
		if (this.stream && this.IsPlaying()) {
			this.currentClip = (this.currentClip + 1) % this.clips.Length;
		}
		if (!this.clips[this.currentClip]) {
			this.makeClip(() => {
				this.activeSounds.Add(aSnd);
				callback(this.clips[this.currentClip]);
			});
		} else {
			this.activeSounds.Add(aSnd);
			callback(this.clips[this.currentClip]);
		}
	}

	/// <summary>
	/// Removes every entry equal to aSnd, going backwards so removals don't shift items not yet
	/// checked. When the last one goes it frees all clips but keeps www, so a non-stream sample can
	/// rebuild its clip without a new request.
	/// </summary>
	public virtual void releaseClip(ActiveSound aSnd) {
		for (var i = this.activeSounds.Count-1; i >= 0; i--) {
			if (this.activeSounds[i] == aSnd) {
				this.activeSounds.RemoveAt(i);
			}
		}
		
		if (this.activeSounds.Count == 0) {
			for (var i = 0; i < this.clips.Length; i++) {
				var clip = this.clips[i];
				if (clip) {
					if (chapter.isBundled) {
						Resources.UnloadAsset(clip);
					} else {
						GameObject.Destroy(clip);
					}
					this.clips[i] = null;
				}
			}
		}
	}
}
