using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Networking;
using CryptoUtils;

[System.Serializable]
public class CustomMoodChapter
{
    public string chapterSlug;
    public List<Mood> moods;
    public List<string> moodOrdering;
}

[System.Serializable]
public class CustomSettings
{
    public List<CustomMoodChapter> customMoods;
    public AudioSpeakerMode speakerMode;
}


[System.Serializable]
public static class ChapterManager {
	public static ChapterOptions[] chapterOptions = new ChapterOptions[0];
	static string[] campaignNames = new string[0];
	public static Hashtable chapterOptionsByCampaign = new Hashtable();

	static string currentCampaignName;
	static ChapterOptions[] currentCampaignSoundsets;
	static ChapterOptionsResponse currentResponse;
	
	static ChapterOptions currentSoundset;
	static int currentSoundsetIndex = 0;
	public static bool hasLoaded = false;
	
	public static bool isRefreshing = false;
	public static bool forceRefresh = false;
	public static string xmlHash = "";

	static string ChapterListURL() {
		string u = Fentetec.URL_ROOT + "account/chapters/";
		if (Fentetec.GetBuildType() != "") {
			u = u + Fentetec.GetBuildType() + "/";
		}
		u = u+ Fentetec.PLAYER_DATA_VERSION + "/?uuid=" 
				+ WWW.EscapeURL(Auth.UUID())
				+ "&key=" + WWW.EscapeURL(Auth.getAuthKey());
		u = u + "&platform=" + Fentetec.osType;
		if (forceRefresh) {
			u += "&force=1";
		}
		return u;
	}
	
	public static void CommenceRefresh(bool force) {
		isRefreshing = true;
		forceRefresh = force;
		Debug.Log("ChapterManager::CommenceRefresh: loading chapter data from " + Fentetec.URL_ROOT + "account/chapters/");
		// A random version parameter is appended to the web URL so no cached copy is served. The
		// second URL, which carries the player version, is used as the file fallback, and the
		// bundled "Chapters/chapterlist" resource is used as the last resort.
		FentetecUtils.WWWElseFileElseResourceStringReader(
			ChapterListURL() + "&version=" + UnityEngine.Random.Range(0f, 1f).ToString(),
			null,
			ChapterListURL() + Fentetec.PLAYER_VERSION,
			"Chapters/chapterlist",
			CompleteRefresh,
			true
		);
	}
	
	
	
	public static ChapterOptions GetCurrentSoundset() {
		var soundsets = GetCurrentCampaignSoundsets();
		if (currentSoundsetIndex < soundsets.Length) {
			return soundsets[currentSoundsetIndex];
		} else {
			return null;
		}
	}
	public static int GetCurrentSoundsetIndex() {
		return currentSoundsetIndex;
	}
	public static void SetCurrentSoundsetIndex( int index ) {
		// The index wraps around the current campaign's list, so with 3 soundsets an index of 4
		// selects entry 1.
		currentSoundsetIndex = index % GetCurrentCampaignSoundsets().Length;
		ChapterOptions soundset = GetCurrentSoundset();
		if ( soundset != null ) {
			Debug.Log("Activate chapter: " + soundset.Title + " (slug: " + soundset.Slug + ")");
			soundset.Activate();
		}
	}
	
	public static string[] GetCampaignNames() {
		return campaignNames;
	}
	public static string GetCurrentCampaign() {
		return currentCampaignName;
	}
	/// <summary>
	/// Switching to a different campaign resets the index to 0 and drops the cached array, which
	/// GetCurrentCampaignSoundsets rebuilds lazily. Setting the same name keeps the current
	/// position.
	/// </summary>
	public static void SetCurrentCampaign( string name ) {
		
		if (name != currentCampaignName) {
			currentCampaignName = name;
			currentSoundsetIndex = 0;
			currentCampaignSoundsets = null;
		}
	}
	
	/// <summary>
	/// This returns an empty array, never null, when no campaign is set or the campaign has no
	/// list.
	/// </summary>
	public static ChapterOptions[] GetCurrentCampaignSoundsets() {
		if (currentCampaignSoundsets == null) {
			currentCampaignSoundsets = new ChapterOptions[0];
			if ( !string.IsNullOrEmpty(currentCampaignName) ) {
				List<ChapterOptions> soundsets = null;
				try {
					soundsets = chapterOptionsByCampaign[currentCampaignName] as List<ChapterOptions>;
					if ( soundsets != null ) {
						currentCampaignSoundsets = soundsets.ToArray();
					}
				} catch(KeyNotFoundException) {}
			}
		}
		return currentCampaignSoundsets;
	}
	
	public static void CompleteRefresh( StringReader sr ) {
		
		// A null reader means the web, file and resource fallbacks all failed. When logged in, the
		// auth key is cleared and a refresh forced, because entitlements cannot be verified. When
		// logged out, an error is shown and a later chapter-list update is expected instead.
		if ( sr == null ) {
			if ( Auth.isLoggedIn() ) {
				// Can't load to verify what we've downloaded, so bail
				Debug.Log("Unable to load soundset data. Logging out to avoid getting stuck in a loop.");
				Auth.setAuthKey("");
				Fentetec.Refresh(true);
				return;
			} else {
				PrivoDor.ShowErrorDialog("Attention!", "Fentetec was not able to load its SoundSet data. Please check your internet connection.");
				isRefreshing = false;
				Fentetec.expectingChapterListUpdate = true;
				return;
			}
		}
		
		
		// The selected soundset is remembered before the list is replaced, so that
		// initSoundsetCategories can select it again in the new list.
		currentSoundset = GetCurrentSoundset();
		
		string rawXml = sr.ReadToEnd();
		
		// Tokens are going to screw up our hash, because they're random each time
		// so just exclude them
		string cleanedXml = System.Text.RegularExpressions.Regex.Replace(rawXml, @"(?s)\n\s+<Token>.*?</Token>", "");
		string hash = FentetecUtils.Md5Sum(cleanedXml);
		
		// This is to avoid wasting time re-parsing the soundset list if it has not changed
		if ( hash != xmlHash || forceRefresh ) {
			ChapterOptionsResponse response = null;
			try {
				var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
				response = serialiser.Deserialize(XmlReader.Create(new StringReader(rawXml), readerSettings)) as ChapterOptionsResponse;
			} catch( Exception e ) {
				Debug.Log("CompleteRefresh: Error reading XML response: " + e);
				response = null;
			}
			if ( response != null ) {
				
				// Verify the token
				var tokenVerified = false;
				var xmlReliable = false;
				if (!string.IsNullOrEmpty(response.Token)) {
					Debug.Log("Got a token");
					if (jws.DecodeAndVerify(response.Token)) {
						var uuid = jws.payload["uuid"] as string;
						var payloadHash = jws.payload["hash"] as string;
						var generatedTime = System.DateTime.Parse(jws.payload["generated"] as string);
						var expiresTime = System.DateTime.Parse(jws.payload["expires"] as string);
						var generatedTimeDifference = (System.DateTime.Now - generatedTime).TotalSeconds;
						var diff = (expiresTime - System.DateTime.Now).TotalSeconds;
						
						Debug.Log("CompleteRefresh: Token generated " + generatedTimeDifference + " seconds ago, and expires in " + diff + " seconds");
						// The token is accepted only if three things hold: the payload hash
						// matches the cleaned XML, the uuid matches this device's Auth.UUID(), and
						// the expiry is still in the future. The generated time is only logged. If
						// any check fails, xmlReliable stays false and every IsPurchased flag
						// below is cleared.
						if (hash == payloadHash && Auth.UUID() == uuid && diff > 0) {
							tokenVerified = true;
							xmlReliable = true;
						}
					}
				}
				
				// If not logged in, this will happen - don't want to keep showing an error message
				if (!tokenVerified && Auth.isLoggedIn()) {
					Debug.Log("CompleteRefresh: Token missing or validation failed - logging out");
					Auth.Logout();
					PrivoDor.ShowErrorDialog("Attention!", "We failed to validate your activated SoundSets. Please ensure you are connected to the internet, and login again.", delegate { if(!Auth.isLoggedIn()) Auth.DrawLogin(true); } );
				}
				
				// Check to see if there is a new version out
				Fentetec.setLatestVersion(response.LatestVersion);
				
				// Display new update available dialog, only when first loading and not a mobile device
				if ( hasLoaded == false ) {
					if (Fentetec.IsMobileDevice() == false && Fentetec.updateAvailable) {
						PrivoDor.ShowNewVersionDialog(response.LatestVersion, delegate { if(!Auth.isLoggedIn()) Auth.DrawLogin(true); });
					}
					
					// If we're not logged in at this point then show the login dialog AFTER any new version update, because we're going to display a login mode anyway
					if ( Auth.isLoggedIn() == false
						&& DialogManager.GetActiveDialog() == "" ) {
						Auth.DrawLogin(true);
					}
				}
				
				
				// We only want to reload all the chapters if the response has changed
				xmlHash = hash;
				
				// Check whether we can proceed (resource manager has been initialised)
				if ( Fentetec.checkMinimumVersion(response.MinimumVersion) == false ) {
					Debug.Log("CompleteRefresh: Failed minimum version check. Min version is " + response.MinimumVersion);
					Auth.Logout();
					PrivoDor.ShowErrorDialog("Attention!", "The version of Fentetec you are using (" + Fentetec.PLAYER_VERSION + ") is no longer supported. Please upgrade to the latest version at fentetec.com.", false);
					return;
				}
				
				// Store blessetd-ness
				Auth.setBlessed(response.DeviceIsBlessed);
				
				// Cleared so the restore below must run again for the new option objects before
				// moods are applied.
				customSettingsRestored = false;
				
				// We must maintain the metadata for each loaded chapter, and reinitialise any that have changed
				var originalOptions = chapterOptions;
				chapterOptions = response.Chapters;
				updateChaptersDirs();

				foreach(ChapterOptions co in chapterOptions) {
					// If we don't have a valid token then revoke purchased status
					if (co.IsPurchased && !xmlReliable) {
						co.IsPurchased = false;
					}
					
					// Search for this soundset in original set
					foreach(ChapterOptions oldOption in originalOptions) {
						if ( co.Slug == oldOption.Slug ) {
							// Transfer all the useful data
							co.chapter = oldOption.chapter;
							co.isDownloaded = oldOption.isDownloaded;
							co.teaserImageTexture = oldOption.teaserImageTexture;
							
							// Make sure we don't abandon and leak the manifest download or texture
							// Need to do this for downloaded texture because when an option XML
							// changes we can't be sure it will be restarrted when needed
							if (oldOption.IsDownloading()) {
								oldOption.CancelDownload();
								co.CommenceDownload();
							}
							// We don't have chapter in options yet, matey!
							if (co.chapter == null) {
								break;
							}
							co.chapter.chapterOptions = co;
							
							// Lastly, we need to ensure that the state (activated/pending) of the ChapterOptions is up to date on the new chapter object
							co.Init(true);
							
							break;	// Break out of the inner (search) loop early
						}
					}
					
					// If we didn't find the chapter options in the old set, it's definitely for a new chapter (although they always have them in the same order...)
					if ( co.chapter == null ) {
						co.Init();
						if ( Fentetec.sampleMemoryManager != null ) {
							Fentetec.sampleMemoryManager.RegisterChapter(co);
						}
						// Note that Chapter will continue to call our ChapterLoaded method (globally)
						co.On("chapter_loaded", delegate(object caller, object args) {
							Chapter chapter = ((Hashtable)args)["chapter"] as Chapter;
							if ( Fentetec.sampleMemoryManager != null ) {
								Fentetec.sampleMemoryManager.RegisterChapter(chapter);
							}
							
							CheckRestoreCustomSettings();
							// Check to see if we need to pre-load the samples (the chapter may been downloaded after we activated it already, or not)
							ChapterOptions activeOption = GetCurrentSoundset();
							if ( activeOption != null && activeOption.chapter != null && activeOption.chapter == chapter ) {
								chapter.PreloadSamples();
							}
						});
					} else if ( forceRefresh ) { 	// We need to re-do the custom settings
						co.chapter.RestoreCustomMoods(co.customMoods);
						// Force chapter to offer updating
						co.chapter.SetUpdateAvailable();
					}
				}
				
				RestoreCustomSettings();
				UpdateNumChapterUpdates();
				
				currentResponse = response;
				initSoundsetCategories();
				
				if ( hasLoaded == false ) {
					hasLoaded = true;
					Fentetec.Instance.initURIWatcher();
				}
			}
		}
		
		sr.Close();
		isRefreshing = false;
	}
	/// <summary>
	/// The four fixed categories are rebuilt from chapterOptions on each call, then server
	/// campaigns are appended. A campaign with the same name as a fixed category replaces that
	/// list, but its name is added to campaignNames a second time.
	/// </summary>
	public static void initSoundsetCategories() {
		// This helps track what sounds are available to play
		var skus = new List<string>();
		
		// Initialise categories
		currentCampaignSoundsets = null;
		campaignNames = new string[] { "All SoundSets", "Purchased", "Unpurchased", "Installed" } ;
		
		var chapterOptionsByCampaign = new Hashtable();
		chapterOptionsByCampaign.Add("All SoundSets", new List<ChapterOptions>());
		chapterOptionsByCampaign.Add("Purchased", new List<ChapterOptions>());
		chapterOptionsByCampaign.Add("Unpurchased", new List<ChapterOptions>());
		chapterOptionsByCampaign.Add("Installed", new List<ChapterOptions>());
		ChapterManager.chapterOptionsByCampaign = chapterOptionsByCampaign;
		
		var allSoundsets = chapterOptionsByCampaign["All SoundSets"] as List<ChapterOptions>;
		var purchasedSoundsets = chapterOptionsByCampaign["Purchased"] as List<ChapterOptions>;
		var unpurchasedSoundsets = chapterOptionsByCampaign["Unpurchased"] as List<ChapterOptions>;
		var installedSoundsets = chapterOptionsByCampaign["Installed"] as List<ChapterOptions>;
		
		
		
		// Initialise search engine
		Fentetec.soundsetSearchEngine.Clear();
		
		// Loop all soundsets to catagorise them
		foreach ( ChapterOptions co in chapterOptions ) {
			
			Fentetec.soundsetSearchEngine.AddSoundset(co);
			
			allSoundsets.Add(co);
			
			// Purchasable soundsets are listed only as Unpurchased and their SKUs are collected.
			// Anything else appears in Purchased, and in Installed when playable, but only while
			// logged in.
			if (co.canPurchase()) {
				unpurchasedSoundsets.Add(co);
				skus.Add(co.SKU);
			} else if (Auth.isLoggedIn()) {
				// Otherwise if we're logged in we want to show anything purchased or installed in these lists, in case there are extra download versions
				purchasedSoundsets.Add(co);
				if (co.canPlay()) {
					installedSoundsets.Add(co);
				}
			}
		}
		
		// List all sku for purchases
		Fentetec.purchasableSkus = skus;
		
		// Manage campaigns
		var campaignNamesList = new List<string>(campaignNames);
		if (currentResponse != null && currentResponse.Campaigns != null) {
			foreach(Campaign campaign in currentResponse.Campaigns ) {
				List<ChapterOptions> campaignSoundsets = new List<ChapterOptions>();
				//  For each campaign, go through the soundsets
				if ( campaign.Soundset != null ) {
					foreach( String slug in campaign.Soundset ) {
						ChapterOptions co = GetChapterBySlug(slug);
						// Campaign slugs with no matching soundset are dropped silently.
						if ( co != null ) {
							campaignSoundsets.Add(co);
						}
					}
				}
				chapterOptionsByCampaign[campaign.Name] = campaignSoundsets;
				campaignNamesList.Add(campaign.Name);
			}
		}
		// If the previous campaign no longer exists, selection falls back to the first name, which
		// is always "All SoundSets".
		if ( String.IsNullOrEmpty(GetCurrentCampaign()) || !campaignNamesList.Contains(currentCampaignName) ) {
			SetCurrentCampaign(campaignNamesList[0]);
		}
		campaignNames = campaignNamesList.ToArray();
		
		// This reselects the remembered soundset by slug inside the rebuilt campaign list. When it
		// is absent, the index stays at whatever SetCurrentCampaign left.
		if ( currentSoundset != null ) {
			var set = GetCurrentCampaignSoundsets();
			int setIndex = 0;
			for ( ; setIndex < set.Length ; setIndex ++ ) {
				if ( set[setIndex].Slug == currentSoundset.Slug ) {
					break;
				}
			}
			if ( setIndex < set.Length ) {
				SetCurrentSoundsetIndex(setIndex);
			}
		}

		
	}
	
	public static bool canPlayDebug(ChapterOptions co) {
		Debug.Log("testing canPlay on " + co.Slug);
		Debug.Log(co.IsBundled.ToString() + " || (" + Auth.getBlessed().ToString()
					+ " && " + co.isDownloaded.ToString() + " && " + co.IsPurchased.ToString() + ")");
		return co.IsBundled || (Auth.getBlessed() && co.isDownloaded && (co.IsPurchased || co.IsFree));
	}
	/// <summary>
	/// Free chapters are unlocked without blessing. Purchased ones also need the device to be
	/// blessed.
	/// </summary>
	private static bool chapterUnlocked(ChapterOptions co) {
		return ( co.IsFree || (Auth.getBlessed() && co.IsPurchased) );
	}
	/// <summary>
	/// Bundled chapters are always playable. Others must be downloaded and unlocked.
	/// </summary>
	public static bool canPlay(ChapterOptions co) {
		return co.IsBundled || ( co.isDownloaded && chapterUnlocked(co) );
	}
	public static bool canDownload(ChapterOptions co) {
		return ( chapterUnlocked(co) && !co.isDownloaded && !co.IsBundled && co.DownloadURL != "" );
	}
	public static bool canPurchase(ChapterOptions co) {
		return (Auth.getBlessed() && !co.IsPurchased && !co.IsFree && !co.IsBundled && co.ViewURL != "");
	}
	public static bool canView(ChapterOptions co) {
		if ( canPlay(co) || canDownload(co) || canPurchase(co) ) {
			return true;
		} else {
			return co.ViewURL != "";
		}
	}
	public static ChapterOptions GetChapterBySku( string sku ) {
		foreach ( ChapterOptions co in chapterOptions ) {
			if ( co.SKU == sku ) {
				return co;
			}
		}
		return null;
	}
	public static ChapterOptions GetChapterBySlug( string slug ) {
		foreach ( ChapterOptions co in chapterOptions ) {
			if ( co.Slug == slug ) {
				return co;
			}
		}
		return null;
	}
	
	public static bool customSettingsRestored = false;
	/// <summary>
	/// Custom moods are applied only after every playable chapter has its chapter object loaded.
	/// Until then this returns early and is called again from each chapter_loaded event.
	/// </summary>
	public static void CheckRestoreCustomSettings() {
		
		// Check loaded chapters and restore custom settings
		foreach( ChapterOptions co in chapterOptions ) {
			if ( co.canPlay() && co.chapter == null ) {
				// Cannot apply custom settings, chapters not yet loaded
				return;
			}
		}
		
		// This flag is set only by RestoreCustomSettings after reading prefs. A check run before
		// that changes nothing.
		if ( customSettingsRestored ) {
			foreach( ChapterOptions co in chapterOptions ) {
				if ( co.canPlay() ) {
					co.chapter.RestoreCustomMoods(co.customMoods);
					if ( co.customMoodOrdering != null ) {
						co.chapter.SetMoodOrdering(co.customMoodOrdering);
					}
				}
			}
			UpdateNumChapterUpdates();
		}
	}
	public static int numChapterUpdates = 0;
	public static void UpdateNumChapterUpdates() {
		numChapterUpdates = 0;
		foreach( ChapterOptions co in chapterOptions ) {
			if ( co.canPlay() && co.chapter != null && co.chapter.UpdateAvailable ) {
				numChapterUpdates ++;
			}
		}
	}
	/// <summary>
	/// Only chapters with a loaded chapter object are saved. An unloaded chapter's stored entry is
	/// therefore dropped on the next save.
	/// </summary>
	public static void SaveCustomSettings() {
		
		CustomSettings customSettings = new CustomSettings();
		customSettings.speakerMode = AudioSettings.speakerMode; 
		customSettings.customMoods = new List<CustomMoodChapter>();
		// Build a custom settings object from all the changes we've made
		foreach( ChapterOptions c in chapterOptions ) {
			var chapter = c.chapter;
			if ( chapter != null ) {
				CustomMoodChapter customChapter = new CustomMoodChapter();
				var moods = chapter.CustomMoods();
				customChapter.chapterSlug = chapter.Slug;
				customChapter.moods = moods;
				customChapter.moodOrdering = chapter.GetMoodOrdering();
				customSettings.customMoods.Add(customChapter);
			}
		}
		// Serialise it to prefs
		XmlSerializer serialiser = new XmlSerializer(customSettings.GetType());
		var customMoodsWriter = new StringWriter();
		serialiser.Serialize(customMoodsWriter, customSettings);
		
		// Settings are keyed per username. With no auth key they always go to the "anonymous"
		// slot, whatever Username holds.
		string username = PlayerPrefs.GetString("Username", "anonymous");
		if ( Auth.getAuthKey() == "" ) {
			username = "anonymous";
		}

		PlayerPrefs.SetString("CustomSettings_" + username, customMoodsWriter.ToString());
		
		PlayerPrefs.Save();
		customMoodsWriter.Close();
	}
	public static void RestoreCustomSettings() {
		string username = PlayerPrefs.GetString("Username", "anonymous");
		if ( Auth.getAuthKey() == "" ) {
			username = "anonymous";
		}
		
		// A user with no saved settings inherits a copy of the anonymous settings. The copy is
		// then read below like a normal entry.
		if ( !PlayerPrefs.HasKey("CustomSettings_" + username) ) {
			if ( username != "anonymous" && PlayerPrefs.HasKey("CustomSettings_anonymous") ) {
				string anonymousSettings = PlayerPrefs.GetString("CustomSettings_anonymous");
				PlayerPrefs.SetString("CustomSettings_" + username, anonymousSettings);
				PlayerPrefs.Save();
			} else {
				// Nothing to restore for this user, but it is a path we need to check soundsets to record we completed the check (using null)
				// - which lead to the attempt chapters could not be restored because their load state not reflected as no custom settings existed in the first place
				CheckRestoreCustomSettings();
				return;
			}
		}
		var customSettingsReader = new StringReader(PlayerPrefs.GetString("CustomSettings_" + username));
		var serialiser = new XmlSerializer(typeof(CustomSettings));
		var customSettings = serialiser.Deserialize(customSettingsReader) as CustomSettings;
		
		Debug.Log("RestoreCustomSettings: Restoring speakerMode to " + customSettings.speakerMode);
		// The speaker mode is read but only logged. Entries whose slug matches no current soundset
		// are ignored.
		foreach( CustomMoodChapter customChapter in customSettings.customMoods ) {
			string slug = customChapter.chapterSlug;
			foreach ( ChapterOptions c in chapterOptions ) {
				if ( c.Slug == slug) {
					Debug.Log("Restoring custom moods for " + c.Slug);
					c.customMoods = customChapter.moods;
					c.customMoodOrdering = customChapter.moodOrdering;
				}
			}
		}
		
		customSettingsRestored = true;
		CheckRestoreCustomSettings();
	}
	
	// Updates the directory paths for the ChapterOptions, due to new folder naming convention
	public static void updateChaptersDirs() {
		Debug.Log("Update chapter dirs");
		
		// Migrate the old chapter dirs
		Debug.Log("updateChapterDirs: migrating old chapter dirs...");
		foreach(ChapterOptions co in ChapterManager.chapterOptions) {
			
			string oldDir = co.oldFolder();
			string newDir = co.folder();
			
			if (Directory.Exists(oldDir)) {
				Debug.Log("  moving '" + oldDir + "' to '" + newDir + "'");
				Directory.Move(oldDir, newDir);
			}
		}
		
		// cleanup old soundset dirs - ONLY if we are logged in
		if (Auth.isLoggedIn() && chapterOptions.Length > 0) {
			Debug.Log("Removing invalid dirs, because we are logged in!");
			List<string> validDirs = new List<string>();
			
			validDirs.Add(ChapterManager.DATA_DIR + "archive");
			
			foreach(ChapterOptions co in ChapterManager.chapterOptions) {
				validDirs.Add(ChapterManager.DATA_DIR + co.hashSlug());
			}
			
			foreach(object dir in Directory.GetDirectories(ChapterManager.DATA_DIR)) {
				string dirname = dir.ToString();
				if (!validDirs.Contains(dir.ToString())) {
					Debug.Log("Removing invalid dir: " + dirname);
					FentetecUtils.AsyncDelete(dirname, delegate(object err){ 
						if (err != null) Debug.LogError(err); 
					});
				}
			}
		}
	}
	
	public static string BUNDLED_DATA_DIR = "Chapters/";
	public static string DATA_DIR = Application.persistentDataPath + "/" + BUNDLED_DATA_DIR;
	public static string DOWNLOAD_DIR = Application.persistentDataPath + "/ManifestTemp/";
	public static string CACHE_DIR = Application.persistentDataPath + "/Cache/";

	public static void ClearAllData() {
		Notifications.Notify("Clearing all SoundSet data.");
		Fentetec.conductor.HaltSounds();
		foreach ( ChapterOptions co in chapterOptions ) {
			if (co.IsDownloading()) {
				co.CancelDownload();
			}
		}
		// If the data folder cannot be deleted, the reset stops here and the folders are not
		// recreated.
		try {
			if (Directory.Exists(ChapterManager.DATA_DIR)) {
				Directory.Delete(ChapterManager.DATA_DIR, true);
			}
		} catch (System.Exception ex) {
			Debug.Log("ClearAllData: unable to delete data dir: " + ex);
			return;
		}
		
		try {
			if (Directory.Exists(DOWNLOAD_DIR)) {
				Directory.Delete(DOWNLOAD_DIR, true);
			}
		} catch (System.Exception ex) {
			Debug.LogError(ex);
		}
		
		try {
			if (Directory.Exists(CACHE_DIR)) {
				Directory.Delete(CACHE_DIR, true);
			}
		} catch (System.Exception ex) {
			Debug.LogError(ex);
		}
		
		Directory.CreateDirectory(ChapterManager.DATA_DIR);
		Directory.CreateDirectory(DOWNLOAD_DIR);
		Directory.CreateDirectory(CACHE_DIR);
		
		foreach ( ChapterOptions co in chapterOptions ) {
			co.Init();
		}
		initSoundsetCategories();
	}
	
	/// <summary>
	/// Downloaded soundsets are recorded before ClearAllData resets their state, then downloaded
	/// again.
	/// </summary>
	public static void RefreshAllSoundsets() {
		List<ChapterOptions> needsDownload = new List<ChapterOptions>();
		foreach( ChapterOptions co in chapterOptions ) {
			if ( co.isDownloaded ) {
				needsDownload.Add(co);
			}
		}
		// Clear all the data
		ClearAllData();
		// Make list of previously downloaded soundsets, and re-download
		foreach( ChapterOptions co in needsDownload ) {
			co.CommenceDownload();
		}
	}
	
	public static Texture2D[] _backgroundTextures = new Texture2D[3];
	public static int _currentBgTexture = 0;
	public static ChapterOptions _activatedChapter;
	
	public static int GetPreloadedSampleCount() {
		int count = 0;
		foreach(ChapterOptions co in chapterOptions) {
			if ( co.chapter != null ) {
				count += co.chapter.GetPreloadedSampleCount();
			}
		}
		if ( Fentetec.editorChapter != null ) {
			count += Fentetec.editorChapter.GetPreloadedSampleCount();
		}
		return count;
	}
	public static int GetSampleMemoryUsage() {
		int count = 0;
		foreach(ChapterOptions co in chapterOptions) {
			if ( co.chapter != null ) {
				count += co.chapter.GetSampleMemoryUsage();
			}
		}
		if ( Fentetec.editorChapter != null ) {
			count += Fentetec.editorChapter.GetSampleMemoryUsage();
		}
		return count;
	}
	
    /// <summary>
    /// Item ids are Base64 of "chapterSlug::title-or-slug", so a slug containing "/" cannot break
    /// the URI path. A null object gives the bare action path.
    /// </summary>
    public static string GetURI(object obj, string action)
    {
        string itemSlug = null;

		string prefix = "/";
		if (URIServer.Instance) {
            prefix = URIServer.Instance.Prefix;
		} else {
			prefix = "fentetec-" + Fentetec.Instance.BuildType + ":";
		}
		
		if (obj == null) {
			return prefix + action + "/";
		}	
		
        if (obj is Mood)
        {
            var mood = (Mood)obj;
            itemSlug = CryptoUtils.Utils.StringToBase64(mood.GetChapter().Slug + "::" + mood.Title, true);
			return (prefix + "moods" + "/" + itemSlug + "/" + action + "/");
        } else if (obj is Element) {
			var element = (Element)obj;
            itemSlug = CryptoUtils.Utils.StringToBase64(element.GetChapter().Slug + "::" + element.Slug, true);
			return (prefix + "elements" + "/" + itemSlug + "/" + action + "/");
		}
		return "";
    }
	/// <summary>
	/// Returns true only when the target soundset is playable but its chapter is not loaded yet.
	/// stop-all and all handled or unknown requests return false.
	/// </summary>
	public static bool ProcessUriRequest(string url) {
		Match match = null;
		
        string action = null;
		
		// Process stop-all
		match = System.Text.RegularExpressions.Regex.Match(url, @"^/stop-all/$");
		if (match.Success) {
			Fentetec.Stop();
			// Processed stop, so this is now fragment handled
			return false;
		}
		
        match = System.Text.RegularExpressions.Regex.Match(url, @"^/(?<type>elements|moods)/(?<id>.*?)/(?<action>play|stop)(/?)$");
        if (match.Success)
        {
            var typeSlug = match.Groups["type"].Value;
            var itemSlug = match.Groups["id"].Value;
            var decodedItemSlug = CryptoUtils.Utils.Base64ToString(itemSlug, true);
            action = match.Groups["action"].Value;

            // The non-greedy group splits at the first "::", so the chapter slug cannot contain
            // "::" but the item can.
            Match itemSlugMatch = System.Text.RegularExpressions.Regex.Match(decodedItemSlug, @"^(?<soundset_slug>.*?)::(?<item>.*?)$");
            if (itemSlugMatch.Success)
            {
                var soundset_slug = itemSlugMatch.Groups["soundset_slug"].Value;
                var item = itemSlugMatch.Groups["item"].Value;
                ChapterOptions chapterOptions = GetChapterBySlug(soundset_slug);
                if (chapterOptions != null && chapterOptions.chapter != null)
                {
                    if (typeSlug == "elements")
                    {
                        var element = chapterOptions.chapter.getElement(item);
                        if (element != null)
                        {
                            if (action == "play")
                            {
								Debug.Log("Playing " + element.Title);
                                element.Play(0f, false);
                            } else {
								Debug.Log("Stopping " + element.Title);
                                element.Stop();
							}
                        } else {
							Debug.Log("Element with slug " + item + " not found!");
						}
                    }
                    else if (typeSlug == "moods")
                    {
                        // Mood titles are URL-unescaped after decoding. Element slugs are used as
                        // decoded.
                        var moodTitle = WWW.UnEscapeURL(item);
                        var mood = chapterOptions.chapter.getMood(moodTitle);
                        if (mood != null)
                        {
                            // Play on the mood that is already current falls through to stop, so a
                            // repeated play link toggles it off.
                            if (action == "play" && mood != Fentetec.conductor.currentMood)
                            {
								Debug.Log("Playing " + mood.Title);
                                Fentetec.conductor.PlayMood(mood);
                            } else {
								Debug.Log("Stopping " + mood.Title);
								if (Fentetec.conductor.currentMood == mood) {
                                	Fentetec.conductor.StopMood();
								}
							}
                        } else {
							Debug.Log("Mood with name " + moodTitle + " not found!");
						}
                    }
                }
                else
                {
                    Debug.Log("Active chapter with slug " + soundset_slug + " not found!");
					if (chapterOptions != null && chapterOptions.canPlay()) {
						return true;
					}
                }
            }
        }
		return false;
	}

	
	public static XmlSerializer serialiser = new XmlSerializer(typeof(ChapterOptionsResponse));
	
	public static CryptoUtils.JWS jws = new CryptoUtils.JWS(Fentetec.publicPlayerTrustKey);
}
