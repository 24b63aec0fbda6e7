/*
 * Downloads, verifies and installs a chapter's soundset, and loads the chapter's own data.
 * ChapterOptions.CommenceDownload fetches a manifest XML and deserializes it into a
 * SoundsetManifest. CheckExisting then decides whether to resume into a per-slug download
 * directory or start that directory afresh, and StartDownload queues one request per SoundsetFile.
 * Each file writes its bytes, checks them against an MD5 hash and reports back to the manifest. On
 * the first failure the manifest cancels everything; once every file is marked downloaded, it
 * schedules CompleteInstallation, which re-verifies the files, moves them into the chapter's
 * hashed data folder and runs Init again. Progress, bitrate and ETA figures pass upward from files
 * to manifest to ChapterOptions for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// One entry of a soundset manifest. The four public fields come from the manifest XML, and the
/// private fields hold the state of a single download attempt.
/// </summary>
[System.Serializable]
public class SoundsetFile
{
    public string Url;
    public string Hash;
    public int Filesize;
    public string Filename;

    /// <summary>
    /// downloading becomes true when the request is queued, not when bytes start to arrive.
    /// downloaded also ends up true after a failed download, so it means no further attempt is
    /// needed rather than that the file is valid.
    /// </summary>
    bool downloading = false;
    bool downloaded = false;
    /// <summary>
    /// Set when the request is queued and set again in DownloadStarted, so the bitrate counts from
    /// when the request actually began.
    /// </summary>
    float downloadStartTime = 0.0f;

    System.Action<SoundsetFile> onStarted;
    System.Action<WWW, SoundsetFile> onDownloaded;

    ChapterOptions co;

    /// <summary>
    /// pwwwcb holds the request while it waits in the queue. DownloadStarted clears it and stores
    /// the running request in wwwcb, and CancelDownload picks whichever of the two is set.
    /// </summary>
    PendingWWWRequest pwwwcb = null;
    WWWCallback wwwcb = null;
    
    public virtual void Init( ChapterOptions co ) { this.co = co; }

    /// <summary>
    /// Resolves both paths to absolute form and appends a separator to the root. As a result, a
    /// name such as "../other/x" is rejected, and so is a sibling directory sharing the prefix,
    /// such as "dl/abc" against the root "dl/ab".
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    public virtual void Dump()
    {
        Debug.Log("Filename: " + Filename + ", Url: " + Url + ", Hash: " + Hash + ", Filesize: " + Filesize
                                   + ", Downloaded: " + downloaded + ", Downloading: " + downloading + ", wwwcb=" + wwwcb);
    }

    public virtual bool IsDownloaded() { return downloaded; }
    
    public virtual bool IsDownloading() { return downloading; }

    public virtual void SetIsDownloaded( bool d ) { downloaded = d; }

    /// <summary>
    /// Returns bytes received so far. This is the full Filesize once downloaded, the request's 0 to
    /// 1 progress scaled by Filesize while running (for example 0.25 × 4000 = 1000), and 0 while
    /// the request is only queued.
    /// </summary>
    public virtual int GetDownloadProgress()
    {
        int sofar = 0;
        if (downloaded) {
            sofar = Filesize;
        } else if (downloading) {
            if (wwwcb != null) {
                sofar = Convert.ToInt32(wwwcb.www.progress * Filesize);
            }
        }
        
        return sofar;
    }
    
    // return bitrate in KB/s for the current file being downloaded, or zero if not downloading
    public virtual float getCurrentBitrate()
    {
        // The rate is bytes received over fixedTime seconds since DownloadStarted. For example,
        // progress 0.5 of a 2048000-byte file after 4 s gives 1000 KB / 4 = 250 KB/s.
        if (downloading && downloadStartTime > 0.0f && wwwcb != null && wwwcb.www != null)
        {
            int sofar = Convert.ToInt32(wwwcb.www.progress * Filesize);
            float elapsed = (Time.fixedTime - downloadStartTime);
            if (elapsed == 0.0f) return 0.0f; // slight divide-by-zero avoidance
            return ( ( (float)sofar / 1024.0f ) / elapsed ); // in KB/s
        }
        
        return 0.0f;
    }

    /// <summary>
    /// The flags are reset and the callbacks stored before queuing, because the queue calls
    /// DownloadStarted and DownloadComplete later and both need these values.
    /// </summary>
    public virtual void StartDownload(System.Action<SoundsetFile> onStarted, System.Action<WWW, SoundsetFile> onComplete)
    {
        downloadStartTime = Time.fixedTime;
        downloading = true;
        downloaded = false;
        this.onStarted = onStarted;
        onDownloaded = onComplete;
        
        // note that SoundsetFile URLs have their listing params appended, so they
        // may contain one or more "?" chars, or they may have none
        string url = Url;
        if (url.Contains("?"))
        {
            // The key and uuid are URL-escaped so that characters inside them cannot break the
            // query string.
            url = url + "&key=" + WWW.EscapeURL(Auth.getAuthKey()) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
        }
        else
        {
            url = url + "?key=" + WWW.EscapeURL(Auth.getAuthKey()) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
        }
        
        wwwcb = null;
        // The queue returns a handle for the pending request. It is kept so CancelDownload can
        // withdraw the request before it starts.
        pwwwcb = FentetecUtils.QueueWWWCallback(url, null, DownloadStarted, DownloadComplete, false);
        
        Debug.Log("SoundsetFile::StartDownload: queuing for download: file=" + Filename + ", url=" + url + ", pwwwcb=" + pwwwcb);
    }
    
    public virtual void DownloadStarted(WWWCallback wwwcb)
    {
        Debug.Log("SoundsetFile::DownloadStarted: " + Filename);
        
        // The queue calls this once the request is running. The queued handle no longer applies,
        // so cancellation switches to the live WWWCallback.
        pwwwcb = null;
        this.wwwcb = wwwcb;
        
        downloadStartTime = Time.fixedTime;
        
        if (onStarted != null) onStarted(this);
    }

    /// <summary>
    /// A file is marked downloaded, and onDownloaded given the WWW, only when three checks pass:
    /// the path resolves inside the slug's download directory, the request reports no error, and
    /// the written file's MD5 equals Hash. Every other outcome reaches the failure block further
    /// down.
    /// </summary>
    public virtual void DownloadComplete(WWW www)
    {
        Debug.Log("SoundsetFile::DownloadComplete: " + Filename + ", www=" + www);


        bool hashOK = false;

        if (www != null) {
            // Filename comes from the manifest and may contain subfolders. The containment check
            // keeps every write under DOWNLOAD_DIR plus the slug.
            string baseDir = ChapterManager.DOWNLOAD_DIR + co.Slug;
            string dest = baseDir + "/" + Filename;
            if (!IsInsideFolder(baseDir, dest)) {
                Debug.Log("SoundsetFile::DownloadComplete: " + Filename + ": path is outside the download directory");
            } else if (string.IsNullOrEmpty(www.error)) {
                // Creates any subfolders named in Filename before opening the file.
                // FileMode.Create truncates a file left by an earlier attempt.
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                FileStream fs = new FileStream(dest, FileMode.Create);
                try {
                    fs.Write (www.bytes, 0, www.bytes.Length);
                } catch (IOException e) {
                    // A failed write leaves a partial file, which fails the hash check below.
                    Debug.Log("SoundsetFile::DownloadComplete: " + Filename + ": write failed: " + e.Message);
                } finally {
                    fs.Close();
                }

                // make sure
                string fileHash = FentetecUtils.Md5SumFile(dest);
                if (fileHash == Hash) {
                    Debug.Log("SoundsetFile::DownloadComplete: " + Filename + ": hash is ok!");
                    hashOK = true;
                    downloading = false;
                    downloaded = true;
                    // downloaded is already true when this callback runs, so the manifest's
                    // all-finished scan counts this file.
                    if (onDownloaded != null) {
                        onDownloaded(www, this);
                    }
                    wwwcb = null;
                } else {
                    Debug.Log("SoundsetFile::DownloadComplete: " + Filename + ": hash failed: " + fileHash + " vs " + Hash);
                }
            }
        }
        
        // Reached on a null result, a request error, a path outside the folder, or a hash
        // mismatch. onDownloaded receives null, which the manifest treats as failure of the whole
        // download.
        if (www == null || !string.IsNullOrEmpty(www.error) || !hashOK) {
            downloading = false;
            Debug.Log("SoundsetFile::DownloadComplete: error downloading: " + Filename + " from url " + Url);
            if (onDownloaded != null) onDownloaded(null, this);
            downloaded = true; // note even in the error/abort case we set this flag since we no longer need to try to redownload
            wwwcb = null;
        }
    }

    /// <summary>
    /// Withdraws the request from the queue if it has not started, otherwise cancels the running
    /// one. downloaded is left as it was, so a later manifest StartDownload queues this file again
    /// if it had not completed.
    /// </summary>
    public virtual void CancelDownload()
    {
        Debug.Log("SoundsetFile::CancelDownload: " + Filename);
        
        if (pwwwcb != null)
        {
            FentetecUtils.CancelQueuedWWWCallback(pwwwcb);
            pwwwcb = null;
        }
        else if (wwwcb != null)
        {
            wwwcb.Cancel();
            wwwcb = null;
        }
        
        downloading = false;
    }
}

/// <summary>
/// Deserialized from a "SoundsetManifest" XML root. Init must run before the other members, since
/// it sets co, removes duplicate entries from Files and computes totalSize.
/// </summary>
[System.Serializable]
[XmlRoot( "SoundsetManifest" )]
public class SoundsetManifest
{
    public SoundsetFile[] Files;

    /// <summary>
    /// Cached figures refreshed by GetDownloadProgress. downloadStartTime stays 0 until the first
    /// file reports that it started, and 0 is read as not yet downloading.
    /// </summary>
    bool finished = false;
    float downloadStartTime = 0.0f;
    int lastProgress = 0;
    float lastBitrate = 0.0f;
    int lastETA = 0;
    float lastProgressUpdated = 0.0f;

    int totalSize = 0;
    
    ChapterOptions co;
    
    // create a new array and add only unique file entries.
    // there seems to be some duplication within the manifest files which we get rid of here
    public virtual void Init( ChapterOptions co )
    {
        this.co = co;
        
        totalSize = 0;
        lastProgress = 0;
        lastProgressUpdated = 0.0f;
        
        List<SoundsetFile> newFiles = new List<SoundsetFile>();
        Dictionary<string, System.Object> foundNames = new Dictionary<string, System.Object>();
        
        // Keeps the first entry for each Filename. Later duplicates are dropped, and are neither
        // initialized nor counted in totalSize. An empty Files array gives a totalSize of 0.
        foreach (SoundsetFile file in this.Files)
        {
            if ( ! foundNames.ContainsKey(file.Filename))
            {
                foundNames.Add(file.Filename, null);
                
                newFiles.Add(file);
                
                file.Init(co);
                
                totalSize += file.Filesize;
            }
        }
        
        Files = newFiles.ToArray();
    }

    public virtual int GetTotalSize()
    {
        return totalSize;
    }

    public virtual int GetDownloadProgress()
    {
        // Returns -1 until some file has started; after that it returns total bytes across all
        // files.
        if (downloadStartTime == 0.0f)
        {
            return -1;
        }
        else
        {
            // update internal cached count of total downloaded size
            if (lastProgress == 0 || (Time.fixedTime - lastProgressUpdated) > 0.5f) // two times a second
            {
                // slight risk here of returning a total progress that is higer than the totalSize, causing % hangs at the end -
                // we really want to store the downloaded size of each file and add them up when ready
                lastProgressUpdated = Time.fixedTime;
                // The total is rebuilt from every file at most once per 0.5 s of fixedTime, or on
                // every call while the total is still 0.
                lastProgress = 0;
                // thisBitrate sums each file's KB/s rounded to an int. lastBitrate then becomes
                // the mean of that sum and its previous value, so a jump from 0 to a steady 400
                // reads 200, then 300, then 350.
                int thisBitrate = 0;
                foreach (SoundsetFile file in Files)
                {
                    lastProgress += file.GetDownloadProgress();
                    thisBitrate += Convert.ToInt32(file.getCurrentBitrate());
                }
                
                // update bitrate
                lastBitrate = 0.5f * thisBitrate + 0.5f * lastBitrate;
                
                // calculate ETA
                float elapsed = (Time.fixedTime - downloadStartTime);
                // The ETA uses the average rate over the whole download, not the smoothed
                // lastBitrate.
                float bytes_per_sec = ((float)lastProgress / elapsed);
                // Seconds left at the average rate. For example, (10000 - 5000) / 500 gives 10.
                // Before any byte has arrived there is no rate, and the ETA is left as it was.
                if (bytes_per_sec > 0) {
                    lastETA = Mathf.RoundToInt(((float)(totalSize - lastProgress) / bytes_per_sec));
                }
            }
            
            return lastProgress;
        }
    }
    
    public virtual float GetAvgBitrate()
    {
        return lastBitrate;
    }
    
    public virtual int GetETA()
    {
        return lastETA;
    }

    public virtual void SetDownloaded( SoundsetFile f )
    {
        f.SetIsDownloaded(true);
    }
    
    public virtual bool IsFinished()
    {
        // finished is set only by DownloadFileComplete, once every file is marked downloaded.
        return finished;
    }

    public virtual void Dump()
    {
        Debug.Log("SoundsetManifest::Dump");
        foreach (SoundsetFile file in Files)
        {
            file.Dump();
        }
    }

    // iterate through the downloaded files and return true if all checksums match
    public virtual bool Verify(bool markDownloaded)
    {
        // Each file must exist in the slug's download directory with exactly the listed size and
        // MD5. With markDownloaded set, every flag is rewritten to match, so a later StartDownload
        // fetches only the missing or bad files. CompleteInstallation passes false to check the
        // files without touching the flags.
        string downloadDir = ChapterManager.DOWNLOAD_DIR + co.Slug;
        Debug.Log("SoundsetManifest::Verify: markDownloaded=" + markDownloaded + ", downloadDir=" + downloadDir);
        
        bool allDownloaded = true;
        foreach (SoundsetFile sf in Files)
        {
            string dest = downloadDir + "/" + sf.Filename;
            
            Debug.Log("SoundsetManifest::Verify: checking " + dest);
            
            bool ok = false;
            if (File.Exists(dest))
            {
                FileInfo info = new FileInfo(dest);
                string fileHash = FentetecUtils.Md5SumFile(dest);
                
                if (info.Length == sf.Filesize && fileHash == sf.Hash)
                {
                    ok = true;
                }
            }
            
            if (ok) // hash is OK, mark as downloaded
            {
                Debug.Log("SoundsetManifest::Verify: " + dest + " is valid");
                if (markDownloaded)
                    sf.SetIsDownloaded(true);
            }
            else
            {
                Debug.Log("SoundsetManifest::Verify: " + dest + " is NOT valid!");
                if (markDownloaded)
                    sf.SetIsDownloaded(false);
                allDownloaded = false;
            }
        }
        
        return allDownloaded;
    }
    
    // return true if download should continue as normal, false if data exists and has been verified
    public virtual bool CheckExisting(System.Object manifestXML)
    {
        // Resuming needs the download directory plus a saved manifest.xml whose MD5 equals that of
        // the fetched manifest text. Any exception, such as a missing manifest.xml, falls back to
        // a fresh start. A fresh start deletes the directory, recreates it and saves the fetched
        // text as the new manifest.xml.
        string downloadDir = ChapterManager.DOWNLOAD_DIR + co.Slug;
        string tempFile = downloadDir + "/manifest.xml";
        bool startFresh = true;
        
        if (Directory.Exists(downloadDir)) // some data already exists, resume or start fresh?
        {
            try
            {
                // read saved manifest and generate MD5 hash
                string savedXml = File.ReadAllText(tempFile);
                string fileHash = FentetecUtils.Md5Sum(savedXml);
                
                // generate hash for fetched manifest XML too
                string upstreamHash = FentetecUtils.Md5Sum((string)manifestXML);
                
                // if the saved manifest has a hash that matches the fetched manifest, we can resume the download
                if (savedXml != "" && upstreamHash == fileHash) {
                    Debug.Log("SoundsetManifest::CheckExisting: Existing manifest file found at " + tempFile + ".  Resuming download...");
                    // On resume, Verify(true) marks the valid files downloaded so StartDownload
                    // skips them. If all files pass, returning true tells the caller to install
                    // straight away.
                    startFresh = false;
                    
                    // the download has been resumed, do we actually have
                    // all of the data after all?  let's check both hash and size
                    if (Verify(true)) {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                startFresh = true;
            }

            if (startFresh) {
                // Deleting here removes partial files that belong to a different manifest before
                // the fresh directory is created below.
                Directory.Delete(downloadDir, true);
            }
        }

        if (startFresh) {
            Notifications.Notify("Commencing download of " + co.Title + "...");
            Directory.CreateDirectory(downloadDir);

            // write the temp file
            File.WriteAllText(tempFile, (string)manifestXML);
        }
        else
        {
            Notifications.Notify("Resuming download of " + co.Title + "...");
        }
        
        return false;
    }

    /// <summary>
    /// Queues every file that is neither downloaded nor already queued. Ordering and concurrency
    /// are left to the WWW queue.
    /// </summary>
    public virtual void StartDownload()
    {
        Debug.Log("SoundsetManifest::StartDownload");
        
        foreach (SoundsetFile file in Files)
        {
            if (!file.IsDownloaded() && !file.IsDownloading())
            {
                file.StartDownload(DownloadFileStarted, DownloadFileComplete);
            }
        }
    }
    
    public virtual void CancelDownload()
    {
        Debug.Log("SoundsetManifest::CancelDownload");
        
        foreach (SoundsetFile file in Files)
        {
            if (file.IsDownloading())
                file.CancelDownload();
        }
    }

    // file.downloading becomes true when we're queued.  did the file start downloading?
    public virtual void DownloadFileStarted(SoundsetFile file)
    {
        // Only the first started file sets this. It becomes the origin for the ETA and makes
        // GetDownloadProgress stop returning -1.
        if (downloadStartTime == 0.0f)
        {
            downloadStartTime = Time.fixedTime;
        }
    }

    public virtual void DownloadFileComplete(WWW www, SoundsetFile file)
    {
        Debug.Log("SoundsetManifest::DownloadFileComplete: file=" + file);
        
        // A null www means one file failed. All remaining requests are cancelled, and
        // ChapterOptions shows the failure and drops the manifest.
        if (www == null) // download cancelled or aborted, internal WWWCallback
        {
            Debug.Log("SoundsetManifest::DownloadFileComplete: download has failed - aborting!");
            CancelDownload();
            co.OnDownloadFailed();
            return;
        }
        
        // check if this is the last file to finish and trigger a callback if so
        bool allfinished = true;
        foreach (SoundsetFile f in Files)
        {
            if ( ! f.IsDownloaded())
            {
                allfinished = false;
                break;
            }
        }
        // CallLater runs CompleteInstallation 0.25 s later from a coroutine rather than inside
        // this callback.
        if (allfinished)
        {
            Debug.Log("SoundsetManifest::DownloadFileComplete: download has finished!");
            finished = true;
            new CallLater(co.CompleteInstallation, 0.25f);
        }
    }
}

// Represents a single chapter, which corresponds with a soundset
[System.Serializable]
public class ChapterOptions : EventBase
{
    public string Title;
    /// <summary>
    /// Slug names the bundled resource folder and the download directory, and goes into hashSlug
    /// for the install folder.
    /// </summary>
    public string Slug;
    public string Status;
    public string Licensor;
    public string SKU;
    public string Description;
    
    /// <summary>
    /// setIsBundled recomputes IsBundled during Init.
    /// </summary>
    public bool IsBundled;
    public bool IsFree;
    public bool IsPurchased;
    
    public string BackgroundImage;
    public string InactiveBackgroundImage;
    public string TeaserImage;
    public string TeaserVideo = "";

    [XmlArray("Moods")]
    [XmlArrayItem("Mood")]
    public string[] Moods = new string[]{};

    [XmlArray("Elements")]
    [XmlArrayItem("Element")]
    public string[] Elements = new string[]{};
    
    public string ViewURL = "";
    public string DownloadURL = "";
    /// <summary>
    /// Sizes are in bytes, as getFormattedDownloadSize reads them.
    /// </summary>
    public int DownloadSize;
    public string MobileDownloadURL = "";
    public int MobileDownloadSize;

    public string ManifestURL = "";
    public string MobileManifestURL = "";
    
    public DateTime DownloadUpdated;
    
    public string PreviewMP3 = "";
    public string PreviewOGG = "";
    
    /// <summary>
    /// chapter is the loaded chapter data. overwrittenChapter is a previous instance stopped by a
    /// hard Init, which Update keeps driving.
    /// </summary>
    [System.NonSerialized]
    public Chapter chapter;
    [System.NonSerialized]
    private Chapter overwrittenChapter;

    [System.NonSerialized]
    public bool isDownloaded;

    /// <summary>
    /// One serializer is shared by every instance. Both loading paths and setIsBundled use it.
    /// </summary>
    protected static XmlSerializer serialiser = new XmlSerializer(typeof(Chapter));

    /// <summary>
    /// manifest is set once a manifest parses, and cleared when installation finishes, fails or is
    /// cancelled. Together with _downloading_manifest it decides IsDownloading.
    /// </summary>
    private SoundsetManifest manifest = null;
    private bool _downloading_manifest = false;
    
    public bool showSaveMoodDialog = false;
    public List<Mood> customMoods = null;
    public List<string> customMoodOrdering = null;

    public Texture teaserImageTexture = null;
    
    public virtual void Init( bool soft_reload )
    {
        // This reads IsBundled as deserialized, before setIsBundled recomputes it from resources.
        if (!IsFree && IsBundled) IsFree = true; // as a passed option, override webservice's option

        // The order matters: setIsDownloaded reads IsBundled, and bgURL inside
        // prepBackgroundTexture reads isDownloaded.
        setIsBundled();
        setIsDownloaded();
        prepBackgroundTexture();

        if (canPlay()) {
            // A hard reload stops the current chapter and keeps it as overwrittenChapter so it
            // still receives updates. A soft reload keeps the loaded chapter.
            if (chapter != null && ! soft_reload) {
                overwrittenChapter = chapter;
                overwrittenChapter.Stop();
                chapter = null;
            }
            if (chapter == null) {
                LoadChapter();
            }
        } else if (canPurchase()) {
            GetTeaserImage();
        }

        // When the chapter can no longer be played, for example after ClearData, the loaded
        // chapter is halted and released.
        if (! canPlay() && chapter != null) {
            chapter.Halt();
            chapter = null;
        }
    }
    
    public virtual void Init()
    {
        Init(false);
    }

    // full UUID + folder were used in the prepublic release, then we switched to MD5 hashing the slug + player data version for the folder name, 
    // to reduce crossplatform complications.  Problematic I imagine for sustainability but ok for the moment
    public virtual string hashSlug()  { return FentetecUtils.Md5Sum(Slug + Fentetec.PLAYER_DATA_VERSION + (Fentetec.IsMobileDevice() ? "mob" : ""));  }
    /// <summary>
    /// Builds a folder name from the MD5 of the user's UUID, slug and data version. On mobile the
    /// folder sits under a "mob/" subdirectory.
    /// </summary>
    public virtual string oldFolder() { string hash = FentetecUtils.Md5Sum(Auth.UUID() + Slug + Fentetec.PLAYER_DATA_VERSION);  return ChapterManager.DATA_DIR + (Fentetec.IsMobileDevice() ? "mob/" : "") + hash; }
    /// <summary>
    /// The install folder is DATA_DIR plus the MD5 of slug, data version and "mob" on mobile
    /// devices, so desktop and mobile installs use different folders.
    /// </summary>
    public virtual string folder() { return ChapterManager.DATA_DIR + hashSlug(); }
    
    protected virtual string XMLPath()
    {
        // On the web path, slug "rain" with build type "beta" on mobile gives URL_ROOT +
        // "chapter/rain/beta/chapter.xml?mob=1". Otherwise the path points at chapter.xml inside
        // the install folder.
        if (Fentetec.GET_FROM_WEB) {
            string url = Fentetec.URL_ROOT + "chapter/" + Slug + "/";
            if (Fentetec.GetBuildType() != "") {
                url += Fentetec.GetBuildType() + "/";
            }
            url += "chapter.xml";
            if (Fentetec.IsMobileDevice()) {
                url += "?mob=1";
            }

            return url;
        } else {
            return FentetecUtils.FILE_URL_PREFIX + folder() + "/chapter.xml";
        }
    }

    /// <summary>
    /// On a request error it shows a dialog and leaves chapter unchanged. Otherwise it parses the
    /// text, initializes the chapter with this object and emits chapter_loaded carrying the
    /// chapter.
    /// </summary>
    public virtual void PostLoadChapterFromWeb(WWW www)
    {
        if (Fentetec.DEBUG) Debug.Log("Loaded chapter data from " + www.url);
        if ( ! string.IsNullOrEmpty(www.error)) {
            Debug.LogWarning("PostLoadChapterFromWeb: Error: " + www.error);
            PrivoDor.ShowErrorDialog("Attention!", "Fentetec cannot load it's chapter data.  Please check your internet connection.");
            return;
        }
        StringReader reader = new StringReader(www.text);
        chapter = serialiser.Deserialize(reader) as Chapter;
        reader.Close();

        chapter.Init(this);
        
        Emit("chapter_loaded", new Hashtable{{"chapter",chapter}});
    }
    


    public virtual void LoadChapter()
    {
        // Bundled chapters load synchronously from Resources, and a missing resource only produces
        // a notification. Every other case goes through the WWW queue with XMLPath, which reads
        // the downloaded file when GET_FROM_WEB is off.
        if (IsBundled && !Fentetec.GET_FROM_WEB) {
            
            TextAsset txt = Resources.Load(ChapterManager.BUNDLED_DATA_DIR + Slug + "/chapter") as TextAsset;
            
            if (txt != null) {
                chapter = serialiser.Deserialize(new StringReader(txt.text)) as Chapter;
                chapter.Init(this);
                Emit("chapter_loaded", new Hashtable{{"chapter",chapter}});
                return;
            } else {
                Notifications.Notify("Couldn't load " + Title + " xml");
            }
        } else {
            Debug.Log("LoadChapter: " + Title + ": getting chapter data from a URL: " + XMLPath());
            FentetecUtils.QueueWWWCallback(XMLPath(), new System.Action<WWW>(PostLoadChapterFromWeb));
        }
    }

    /// <summary>
    /// The first call starts a fetch and returns null. The callback stores the texture, so later
    /// calls return it.
    /// </summary>
    public virtual Texture GetTeaserImage()
    {
        if (string.IsNullOrEmpty(TeaserImage)) return null;
        
        if (teaserImageTexture == null)
        {
            FentetecUtils.CacheElseWWW(
                TeaserImage,
                delegate(WWW www) { return (teaserImageTexture = www.texture); }
                );
        }

        return teaserImageTexture;
    }

    // if the chapter is downloaded, the textures will be in the chapter's chapter data dir, else we need to use the right url.
    public virtual string bgURL()
    {
        // Prefers c/active.jpg or c/inactive.jpg in the install folder when the chapter is
        // downloaded and the file exists. Otherwise it uses the remote URL with BASIC_AUTH
        // inserted after the scheme separator.
        string bg = null;
        if (isDownloaded) {
            string fname = null;
            if (this.canPlay())
                fname = folder() + "/c/active.jpg";
            else
                fname = folder() + "/c/inactive.jpg";
            if (File.Exists(fname)) {
                bg = FentetecUtils.FILE_URL_PREFIX + fname;
            }
        }
        if (string.IsNullOrEmpty(bg)) {
            if (this.canPlay())
                bg = BackgroundImage;
            else
                bg = InactiveBackgroundImage;

            bg = bg.Replace("://", "://" + Fentetec.BASIC_AUTH);
        }
        
        return bg;
    }

    public virtual void prepBackgroundTexture()
    {
        string key = null;
        string bg = this.bgURL();
        
        // Active and inactive images get different keys. The resource fallback name is the MD5 of
        // the key under Chapters/images.
        if (this.canPlay())
            key = Slug;
        else
            key = Slug + "-inactive";
        
        if ( ! string.IsNullOrEmpty(bg)) {
            FentetecUtils.CacheElseWWWElseResourceTexture(
                bg,
                "Chapters/images/" + FentetecUtils.Md5Sum(key),
                setBackgroundTexture
                );
        }
    }

    /// <summary>
    /// The texture is applied only for the active chapter. Textures loaded for any other chapter
    /// are destroyed at once, except the shared black texture.
    /// </summary>
    public virtual void setBackgroundTexture( Texture2D t )
    {
        if (t) {
            if (ChapterManager._activatedChapter == this) {
                PrivoDor.setBackgroundTexture(t);
            } else {
                // destroy the texture unless it's the black texture
                if (t != PrivoDor.blackTexture)
                {
                    UnityEngine.Object.DestroyImmediate(t);
                }
                t = null;
            }
        }
    }

#region properties
    /// <summary>
    /// All four permission checks are left to ChapterManager.
    /// </summary>
    public virtual bool canPlay() { return ChapterManager.canPlay(this); }
    public virtual bool canDownload() { return ChapterManager.canDownload(this); }
    public virtual bool canPurchase() { return ChapterManager.canPurchase(this); }
    public virtual bool canView() { return ChapterManager.canView(this); }

    public virtual int getDownloadSize() {
        if (Fentetec.IsMobileDevice()) {
            return MobileDownloadSize;
        } else {
            return DownloadSize;
        }
    }

    /// <summary>
    /// Divides by 1000 per step, up to GB, and keeps one decimal. For example 2500000 becomes
    /// "2.5MB" and 500 becomes "500.0B"; 0 formats as ".0B" because "#" drops a zero integer part.
    /// </summary>
    public virtual string getFormattedDownloadSize() {
        int order = 0;
        float len = 1.0f * getDownloadSize();
        string[] sizes = { "B", "KB", "MB", "GB" };
        while (order < sizes.Length - 1 && len >= 1000) {
            order++;
            len = len/1000;
        }
        return len.ToString("#.0") + sizes[order];
    }
#endregion

    /// <summary>
    /// Builds the mobile or desktop manifest URL with key, uuid and basic auth, then fetches it.
    /// Setting _downloading_manifest first lets ManifestDownloadComplete ignore a result that
    /// arrives after CancelDownload.
    /// </summary>
    public virtual void CommenceDownload()
    {
        string url = Fentetec.IsMobileDevice() ? MobileManifestURL : ManifestURL;
        if (url.Contains("?")) {
            url = url + "&key=" + WWW.EscapeURL(Auth.getAuthKey()) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
        } else {
            url = url + "?key=" + WWW.EscapeURL(Auth.getAuthKey()) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
        }
        url = url.Replace("://", "://" + Fentetec.BASIC_AUTH);

        Notifications.Notify("Fetching manifest for " + Title + "...");
        Debug.Log("ChapterOptions::CommenceDownload: manifest url=" + url);
        
        _downloading_manifest = true;
        FentetecUtils.WWWElseFileElseResourceStringReader(url, null, url + Fentetec.PLAYER_VERSION, null, ManifestDownloadComplete);
    }
    
    public virtual void CancelDownload()
    {
        // Clearing the flag makes a manifest callback that arrives later return without starting
        // any files.
        _downloading_manifest = false;
        
        if (manifest != null) {
            manifest.CancelDownload();
            manifest = null;
        }

        Notifications.Notify("Download of " + Title + " cancelled");
    }

    public virtual void ManifestDownloadComplete(StringReader sr)
    {
        if ( ! _downloading_manifest) {
            return;
        }
        
        _downloading_manifest = false; // but could still be 'downloading' whilst iterating through the manifest, depending on what state its in
        
        // A null reader means the fetch failed. manifest stays null, so IsDownloading now reports
        // false.
        if (sr == null) {
            Notifications.Notify("Failed to retrieve manifest for " + Title + "...");
            return;
        }
        
        string manifestXMLstring = sr.ReadToEnd();
        
        try
        {
            // Parsing, removing duplicates and the resume check share one try block. Any exception
            // leaves no manifest, and no file is started.
            XmlSerializer xmlParser = new XmlSerializer(typeof(SoundsetManifest));
            manifest = xmlParser.Deserialize(new StringReader(manifestXMLstring)) as SoundsetManifest;
            manifest.Init(this);
            if (manifest.CheckExisting(manifestXMLstring)) {
                // else we've resumed a download and the chapter has been completed already
                CompleteInstallation();
            }
        }
        catch (Exception e)
        {
            Debug.Log("ManifestDownloadComplete: error deserializing SoundsetManifest: " + e);
            Notifications.Notify("Failed to retrieve manifest for " + Title + "...");
            manifest = null;
            return;
        }
        
        // When CheckExisting returned true, Verify has already marked every file downloaded, so
        // this queues nothing.
        manifest.StartDownload();
    }

    public virtual void OnDownloadFailed()
    {
        // The manifest calls this after the first file fails. Dropping the manifest makes
        // IsDownloading and DownloadProgress report idle.
        PrivoDor.ShowErrorDialog("Download failed!", "Fentetec could not complete download of " + Title + ". Please check your internet connection or try again later.");
        manifest = null;
    }

    public virtual void CompleteInstallation()
    {
        string downloadDir = ChapterManager.DOWNLOAD_DIR + Slug;
        
        // verify the downloaded files
        Debug.Log("CompleteInstallation: checking downloaded files: downloadDir=" + downloadDir);
        // Verify(false) checks the files without changing their flags. On failure the download
        // directory is deleted asynchronously and the manifest dropped.
        if ( ! manifest.Verify(false))
        {
            Debug.LogError("CompleteInstallation: soundset does not appear to be valid, aborting...");
            PrivoDor.ShowErrorDialog("Installation failed!", "Fentetec could not complete installation of " + Title + " as some files could not be verified. Please try again later.");
            FentetecUtils.AsyncDelete(downloadDir, delegate(object err){
                if (err != null) Debug.LogError(err);
            });
            manifest = null;
            return;
        }

        string dest = folder();

        // The move callback clears manifest, re-runs Init so the new install is detected and
        // loaded, and refreshes the categories.
        System.Action doMove = delegate
        {
            Debug.Log("CompleteInstallation: soundset is valid, moving " + downloadDir + " to " + dest);

            FentetecUtils.AsyncMove(downloadDir, dest, delegate(object err)
            {
                Debug.Log("CompleteInstallation Callback: err=" + err);
                manifest = null;
                if (err != null)
                {
                    PrivoDor.ShowErrorDialog("Installation failed!", "Fentetec could not copy " + Title + " to the destination directory.");
                    Debug.LogError("CompleteInstallation: An error occured while moving the directory: " + err);
                    return;
                }
                
                Notifications.Notify(Title + " is installed");
                
                Init(); // set the flag
                
                // update cats
                ChapterManager.initSoundsetCategories();
            });
        };
        
        // don't overwrite an existing install
        if (Directory.Exists(dest))
        {
            Debug.Log("CompleteInstallation: deleting existing folder: " + dest);
            FentetecUtils.AsyncDelete(dest, delegate(object err)
            {
                if (err != null) {
                    Debug.LogError("CompleteInstallation: unable to delete existing chapter dir: " + err);
                    PrivoDor.ShowErrorDialog("Installation failed!", "Fentetec could not remove the existing installation of " + Title);
                    manifest = null;
                }
                else
                {
                    doMove();
                }
            });
        }
        else
        {
            doMove();
        }
    }

    public virtual bool IsDownloading()
    {
        // True while the manifest fetch is pending or a manifest is held.
        if (_downloading_manifest || manifest != null) {
            return true;
        } else {
            return false;
        }
    }

    // -1 for not downloading
    public virtual int DownloadProgress()
    {
        // Returns the percentage of totalSize, for example 5000 of 20000 gives 25. 101 marks a
        // finished download, separate from 100. -1 means there is no manifest or no file has
        // started yet.
        if (manifest != null) {
            if (manifest.IsFinished()) {
                return 101; // hack
            } else {
                int soFar = manifest.GetDownloadProgress();
                if (soFar >= 0) {
                    return Mathf.RoundToInt(((float)soFar / (float)manifest.GetTotalSize()) * 100);
                }
            }
        }
        
        return -1;
    }
    
    public virtual int GetDownloadAvgBitrate()
    {
        if (manifest != null)
        {
            return Convert.ToInt32(manifest.GetAvgBitrate());
        }
        
        return 0;
    }
    
    public virtual int GetDownloadETA()
    {
        if (manifest != null)
        {
            return manifest.GetETA();
        }
        
        return 0;
    }

    public virtual bool HasData()
    {
        // Either an installed folder or a partial download directory counts as data.
        if (Directory.Exists(folder())) {
            return true;
        }
        if (Directory.Exists(ChapterManager.DOWNLOAD_DIR + Slug)) {
            return true;
        }
        return false;
    }

    public virtual void ClearData()
    {
        // The order is: halt the sound, delete the install folder synchronously, cancel any
        // download, delete the download directory asynchronously, then Init so the flags show the
        // cleared state.
        Notifications.Notify("Deleting all data for " + Title);
        
        if (chapter != null) {
            // turn off the sound ...
            chapter.Halt();
        }

        string f = folder();
        if (Directory.Exists(f)) {
            Directory.Delete(f, true);
        }

        // cancel download if any
        if (IsDownloading()) {
            CancelDownload();
        }

        // remove any download directory
        string dldir = ChapterManager.DOWNLOAD_DIR + Slug;
        if (Directory.Exists(dldir)) {
            FentetecUtils.AsyncDelete(dldir, delegate(object err){
                if (err != null) Debug.LogError(err);
            });
        }

        Init();

        // update cats because we may have reclaimed a new soundset now
        ChapterManager.initSoundsetCategories();
    }
    
    public virtual void setIsDownloaded()
    {
        // Bundled chapters count as downloaded. Any other chapter needs chapter.xml in its install
        // folder.
        if (IsBundled) {
            isDownloaded = true;
        } else {
            isDownloaded = File.Exists(folder() + "/chapter.xml");
        }
    }

    public virtual void setIsBundled()
    {
        // The chapter counts as bundled only if the resource exists and parses as a Chapter. The
        // parsed object itself is discarded.
        TextAsset txt = Resources.Load(ChapterManager.BUNDLED_DATA_DIR + Slug + "/chapter") as TextAsset;
        if (txt != null) {
            try {
                serialiser.Deserialize(new StringReader(txt.text));
                IsBundled = true;
            } catch (Exception e) {
                Debug.Log("setIsBundled: " + Slug + ": error deserializing chapter: " + e);
                Debug.Log(txt.text);
                IsBundled = false;
            }
        } else {
            IsBundled = false;
        }
    }

    public virtual bool IsPlaying()
    {
        if (chapter == null) return false;
        return chapter.isPlaying();
    }

    public virtual string GetViewURL()
    {
        // add the access token on the end of the url if there is one and a key query
        // string parameter if there isn't one already
        string token = Auth.getAuthKey();
        // The key is added only when the token is non-empty, and the uuid always. "&" or "?" is
        // chosen by whether ViewURL already has a query.
        if (token != "") {
            if (ViewURL.Contains("?")) {
                return ViewURL + "&key=" + WWW.EscapeURL(token) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
            } else {
                return ViewURL + "?key=" + WWW.EscapeURL(token) + "&uuid=" + WWW.EscapeURL(Auth.UUID());
            }
        } else {
            // not logged in (yet?) still need the uuid
            if (ViewURL.Contains("?")) {
                return ViewURL + "&uuid=" + WWW.EscapeURL(Auth.UUID());
            } else {
                return ViewURL + "?uuid=" + WWW.EscapeURL(Auth.UUID());
            }
        }
    }

    public virtual string GetPreviewURL()
    {
        if (Fentetec.IsMobileDevice()) {
            return PreviewMP3;
        } else {
            return PreviewOGG;
        }
    }

    public virtual void Update(Chapter callingChapter)
    {
        // Chapters call this, and it drives the chapter stopped by a hard reload. The call is
        // skipped when the caller is that chapter, so it never drives itself.
        if (overwrittenChapter != null && overwrittenChapter != callingChapter) {
            overwrittenChapter.Update();
        }
    }

    // called when a user selects a chapter for audio or browsing, but
    // it won't switch to the same chapter.  We need to guard against this.
    public virtual void Activate()
    {
        Activate(false);
    }

    public virtual void Activate( bool force )
    {
        // Switching to a different chapter makes it active and preloads its samples. Activating
        // the chapter that is already active only reloads the background, and only when force is
        // set.
        if (ChapterManager._activatedChapter != this)
        {
            prepBackgroundTexture();
            ChapterManager._activatedChapter = this;
            if (chapter != null) {
                chapter.PreloadSamples();
            }
        }
        else if (force) {
            prepBackgroundTexture();
        }
    }
}

[System.Serializable]
public class Campaign
{
    public string Name = "";
    /// <summary>
    /// XmlElement on an array makes each Soundset a repeated element directly inside Campaign, with
    /// no wrapping element.
    /// </summary>
    [XmlElement]
    public string[] Soundset;
}

/// <summary>
/// Root of the chapter listing response: the chapter options plus campaigns, a device flag, version
/// strings and a token.
/// </summary>
[System.Serializable]
[XmlRoot( "Response" )]
public class ChapterOptionsResponse
{
    public ChapterOptions[] Chapters;
    public Campaign[] Campaigns;
    public bool DeviceIsBlessed;
    public string LatestVersion = "";
    public string MinimumVersion = "";
    public string Token;
}
