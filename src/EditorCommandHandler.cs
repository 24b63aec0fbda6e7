/*
 * Interprets JSON commands from the editor service and drives the editor chapter, the UI
 * controller and Fentetec state. It also reports element start and stop events and live chapter
 * state back over the editor socket. ProcessClientMessage dispatches on the message field; play
 * commands create or reuse elements and record them in objectsById, and the stopped listener
 * removes them. A linkup_successful message sets isGameMaster and the timing periods that Update
 * uses to sample amplitudes and send state messages. The chapter is read once in the constructor,
 * so listeners and commands act on the chapter present then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

[Serializable]
public class EditorCommandHandler
{
    /// <summary>
    /// Elements started by commands, keyed by the command id or by slug; the start and stop
    /// listeners look entries up by slug.
    /// </summary>
    protected Dictionary<string, object> objectsById;
    protected Chapter chapter;
    /// <summary>
    /// Time.time of the last state send and of the last amplitude sample; both start at 0.
    /// </summary>
    protected float lastRTITime;
    protected float lastRTIAmpTime;
    /// <summary>
    /// Defaults of 0.1, 0.2 and 0.8 seconds, replaced by server values on linkup_successful.
    /// </summary>
    protected float rtiAmpSamplePeriod;
    protected float rtiMinUpdatePeriod;
    protected float rtiUpdatePeriod;
    public bool isGameMaster;
    /// <summary>
    /// When set, Update may send state after the shorter minimum period instead of the regular one;
    /// it is cleared after each send.
    /// </summary>
    public bool addWaitToRTI;

    public EditorCommandHandler()
    {
        objectsById = new Dictionary<string, object>();
        chapter = Fentetec.editorChapter;
        rtiAmpSamplePeriod = 0.1f;
        rtiMinUpdatePeriod = 0.2f;
        rtiUpdatePeriod = 0.8f;

        // Without a chapter no listeners are registered, so no started or stopped messages are
        // ever sent.
        if (chapter != null)
        {
            chapter.On("element_started", (c, @params) =>
            {
                Element element = ((Hashtable)@params)["element"] as Element;
                // Only elements recorded under their slug are reported; an element stored under a
                // different id is not matched here.
                if (GetObjectById(element.Slug) != null)
                {
                    Hashtable dict = new Hashtable {
                        { "message", "started" },
                        { "params", new Hashtable { { "id", element.Slug } } }
                    };
                    Fentetec.WriteToEditorSocket(JSONUtils.HashtableToJSON(dict));
                }
            });

            chapter.On("element_stopped", (c, @params) =>
            {
                Element element = ((Hashtable)@params)["element"] as Element;
                if (GetObjectById(element.Slug) != null)
                {
                    Hashtable dict = new Hashtable {
                        { "message", "stopped" },
                        { "params", new Hashtable { { "id", element.Slug } } }
                    };
                    Fentetec.WriteToEditorSocket(JSONUtils.HashtableToJSON(dict));
                    // Entries leave objectsById here; the stop commands only call Stop and rely on
                    // this event for cleanup.
                    objectsById.Remove(element.Slug);
                    // Oneshot elements stay in the chapter after stopping, while other elements
                    // are taken out of it.
                    if (! (element is OneshotElement))
                    {
                        chapter.RemoveElement(element);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Returns null for unknown ids instead of throwing; the play and stop commands use that null
    /// to decide between reuse and creation.
    /// </summary>
    object GetObjectById(string id)
    {
        if (objectsById.ContainsKey(id))
        {
            return objectsById[id];
        }
        return null;
    }

    void DumpObjects()
    {
        Debug.Log("Available object ids:");
        foreach (string id in objectsById.Keys)
        {
            Debug.Log("  - " + id);
        }
    }

    /// <summary>
    /// Builds the login form with device identity; the log line masks the password, and the player
    /// status shows that login is in progress.
    /// </summary>
    public virtual void Authenticate(string username, string password)
    {
        string url = Fentetec.URL_ROOT + Auth.AUTH_URL;
        WWWForm form = new WWWForm();
        form.AddField("uuid", Auth.UUID());
        form.AddField("email", username);
        form.AddField("password", password);
        form.AddField("device_name", Fentetec.DEVICE_NAME);
        Debug.Log("Authenticate: username=" + username + ", password=****, uuid=" + Auth.UUID() + ", url=" + url);
        Fentetec.SetPlayerStatus("Logging in");
        WebAsync.WebAsync web = new WebAsync.WebAsync(Fentetec.FentetecSSLCertCollection, Application.isEditor || Debug.isDebugBuild);
    }

    public virtual void VerifyKey()
    {
        // Reset first so a skipped check leaves the editor unauthenticated; the debug bypass then
        // sets it back to true before the key check.
        Fentetec.isEditorAuthenticated = false;
        if (Debug.isDebugBuild && Fentetec.BYPASS_EDITOR_AUTHENTICATION)
        {
            Fentetec.isEditorAuthenticated = true;
        }
        string key = Auth.getAuthKey();
        // With no stored key the method stops here, keeping whatever the bypass decided.
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        string url = Fentetec.URL_ROOT + Auth.VERIFY_EDITOR_KEY_URL;
        // Appends with '&' when the configured URL already carries a query string, otherwise
        // starts one with '?'.
        if (url.Contains("?"))
        {
            url = url + "&uuid=" + Auth.UUID() + "&key=" + key + "&device_name=" + WWW.EscapeURL(Fentetec.DEVICE_NAME);
        }
        else
        {
            url = url + "?uuid=" + Auth.UUID() + "&key=" + key + "&device_name=" + WWW.EscapeURL(Fentetec.DEVICE_NAME);
        }
        // Logs the base URL without the query so the key does not appear in the log.
        Debug.Log("VerifyKey: uuid=" + Auth.UUID() + ", key=****, url=" + Fentetec.URL_ROOT + Auth.VERIFY_EDITOR_KEY_URL);
        WebAsync.WebAsync web = new WebAsync.WebAsync(Fentetec.FentetecSSLCertCollection, Application.isEditor || Debug.isDebugBuild);
    }

    public virtual void ProcessClientMessage(string data)
    {
        // The message field selects the case below, and each case reads only the params keys it
        // needs.
        SimpleJSON.JSONNode dict = SimpleJSON.JSON.Parse(data);
        SimpleJSON.JSONNode dictParams = dict["params"];
        if (Fentetec.DEBUG_LOGS_INCLUDE_COMMANDS)
        {
            Debug.Log("<b>ProcessClientMessage</b>: message=" + dict["message"].Value + ", data=" + data);
        }
        Element element = null;
        PlaylistEntry playlistEntry = null;
        Hashtable response = null;

        // Drops one trailing slash, so a root ending in '/' joined to a path beginning with '/'
        // gives a single slash.
        string BASE_URL = Regex.Replace (Fentetec.URL_ROOT, @"/$", "");

        switch (dict["message"].Value)
        {
            case "keep-alive":
                break;

            case "reconnect_to_new_backend":
                // A trailing dot is added because Connect puts the subdomain directly in front of
                // DOMAIN, so "eu" becomes "eu." before the domain.
                Fentetec.SUBDOMAIN = dictParams["subdomain"].Value + ".";
                // Closing the socket makes RetryConnect reconnect, and its Connect rebuilds the
                // URL with the new subdomain.
                EditorClient.Instance.Disconnect();
                break;

            case "show_unsupported_player_error":
                // The message name itself becomes the player status.
                Fentetec.SetPlayerStatus(dict["message"].Value);
                if (MinionUiCtrl.Instance != null)
                {
                    string error_message = (string)dictParams["error_message"];
                    string player_upgrade_url = BASE_URL + (string)dictParams["player_upgrade_url"];
                    string player_upgrade_url_human = BASE_URL + (string)dictParams["player_upgrade_url_human"];
                    MinionUiCtrl.Instance.ShowUnsupportedPlayerError(error_message, player_upgrade_url, player_upgrade_url_human);
                }
                break;

            case "show_linkup_pin":
                string pin_url = Fentetec.URL_ROOT + (string)dictParams["pin_url"];
                string pin_url_human = Fentetec.URL_ROOT + (string)dictParams["pin_url_human"];

                // Because I can't get the string concat above to do it properly: 
                pin_url = pin_url.Replace( "//pin", "/pin" );
                pin_url_human = pin_url_human.Replace( "//pin", "/pin" );

                Fentetec.SetPlayerStatus("show_linkup_pin");
                // The linkup UI is only updated when a pin code was sent; the status is set either
                // way.
                if (dictParams["pin_code"] != null)
                {

                    if (MinionUiCtrl.Instance != null)
                    {
                        MinionUiCtrl.Instance.SetDeviceLinkPinUrl(pin_url);
                        MinionUiCtrl.Instance.SetDeviceLinkPinHumanUrl(pin_url_human);
                        MinionUiCtrl.Instance.SetDeviceLinkPinCode((string)dictParams["pin_code"]);
                        MinionUiCtrl.Instance.SetUiState(UiState.linkDevice, 1f);
                    }
                }
                break;

            case "show_activate_prompt":
                Fentetec.SetPlayerStatus("show_activate_prompt");
                if (MinionUiCtrl.Instance != null)
                {
                    MinionUiCtrl.Instance.SetActiveDeviceName((string)dictParams["active_device_name"]);
                    MinionUiCtrl.Instance.SetActiveDeviceUuid((string)dictParams["active_device_uuid"]);
                    MinionUiCtrl.Instance.SetUiState(UiState.deviceActivate, 0f);
                }
                break;

            case "show_linkup_not_following":
                string url = Fentetec.URL_ROOT + (string)dictParams["follow_url"];
                // Bug: There seem to be nested routing issues on Heroku, so the URL can end up with two /online/ in it
                url = url.Replace( "//online", "/online" );
                Fentetec.SetPlayerStatus("show_linkup_not_following");

                if (MinionUiCtrl.Instance != null)
                {
                    MinionUiCtrl.Instance.SetFollowGmUrl(url);
                    MinionUiCtrl.Instance.SetUiState(UiState.linkupNotFollowing);
                }
                break;

            case "no-session":
            case "no-user":
            case "reset_and_retry_linkup":
                // These three messages stop all sounds and put the status back to Connected.
                Fentetec.conductor.HaltSounds();
                Fentetec.SetPlayerStatus("Connected");
                break;

            case "linkup_successful":

                string accountEmail = (string)dictParams["account_email"];
                string gmAccountEmail = (string)dictParams["gm_account_email"];
                string gm_account_full_name = (string) dictParams["gm_account_full_name"];

                string account_full_name = (string)dictParams["account_full_name"];

                Mixpanel.SetDistinctID((string)dictParams["mixpanel_distinct_id"]);
                // Game master status comes from comparing the account and followed emails; it
                // gates state reporting in Update.
                bool isMe = (accountEmail == gmAccountEmail);
                isGameMaster = isMe;

                // Server-provided periods replace the defaults and set how often Update samples
                // amplitudes and sends state.
                rtiAmpSamplePeriod = dictParams["rti_amp_sample_period"].AsFloat;
                rtiMinUpdatePeriod = dictParams["rti_min_update_period"].AsFloat;
                rtiUpdatePeriod = dictParams["rti_update_period"].AsFloat;
                Fentetec.SetPlayerStatus("Account: " + accountEmail + "\nFollowing: " + gmAccountEmail );

                if (MinionUiCtrl.Instance != null)
                {
                    MinionUiCtrl.Instance.SetUiState(UiState.audioPlayer);
                    if (isMe)
                    {
                        MinionUiCtrl.Instance.SetGM("Me");
                    }
                    else
                    {
                        MinionUiCtrl.Instance.SetGM(gm_account_full_name);
                    }
                    MinionUiCtrl.Instance.SetUser(account_full_name);
                    MinionUiCtrl.Instance.SetGMProfileImg((string)dictParams["gm_account_avatar_url"]);
                    MinionUiCtrl.Instance.SetSoundSetImg((string)dictParams["category_title"],(string) dictParams["soundset_background_image_url"]);
                }

                // Presets are replaced as a whole only when the list is present; a later entry
                // with the same name overwrites an earlier one.
                if (dictParams["reverb_presets"] != null)
                {
                    Fentetec.reverbPresets.Clear();
                    foreach (SimpleJSON.JSONNode p in dictParams["reverb_presets"].AsArray)
                    {
                        ReverbPreset entry = new ReverbPreset();
                        entry.DryLevel               = p["dry_level"].AsFloat;
                        entry.Room                   = p["room"].AsFloat;
                        entry.RoomHf                 = p["room_hf"].AsFloat;
                        entry.RoomLf                 = p["room_lf"].AsFloat; 
                        entry.HfReference            = p["hf_reference"].AsFloat;
                        entry.DecayTime              = p["decay_time"].AsFloat;
                        entry.DecayHfRatio           = p["decay_hf_ratio"].AsFloat;
                        entry.ReflectionsLevel       = p["reflections_level"].AsFloat;
                        entry.ReflectionsDelay       = p["reflections_delay"].AsFloat;
                        entry.ReverbDelay            = p["reverb_delay"].AsFloat;
                        entry.Diffusion              = p["diffusion"].AsFloat;
                        entry.Density                = p["density"].AsFloat;
                        entry.NearReverbLevel        = p["near_reverb_level"].AsFloat;
                        entry.FarReverbLevel         = p["far_reverb_level"].AsFloat;
                        entry.NearReverbDistance     = p["near_reverb_distance"].AsFloat;
                        entry.FarReverbDistance      = p["far_reverb_distance"].AsFloat;
                        Fentetec.reverbPresets[p["name"].Value] = entry;
                    }
                }
                break;

            case "activity":
                if (MinionUiCtrl.Instance != null)
                {
                    MinionUiCtrl.Instance.SetActivityLog (dict["params"]["log"]);
                }
                break;

            case "change_soundset":
                if (MinionUiCtrl.Instance != null)
                {
                    MinionUiCtrl.Instance.SetSoundSetImg( (string) dictParams["category_title"], (string) dictParams["soundset_background_image_url"] );
                }
                break;


            case "config":
                // Each listed sample is created or updated by its id and initialised at once;
                // without a samples list nothing is loaded.
                if (dictParams["samples"] != null)
                {
                    Debug.Log("Preloading " + dictParams["samples"].Count + " samples: chapter=" + chapter);
                    foreach (SimpleJSON.JSONNode sampleInfo in dictParams["samples"].AsArray)
                    {
                        chapter.CreateOrUpdateSample(sampleInfo["id"].Value, sampleInfo).Init(chapter, true);
                    }
                }
                break;

            case "ping":
                // The raw message text is echoed back unchanged.
                Fentetec.WriteToEditorSocket(data);
                break;

            case "get_key":
                if (Fentetec.IsAuthenticated())
                {
                    response = new Hashtable {
                        {"message", "authorized"},
                        {"params", new Hashtable {
                            {"is_authorized", true},
                            {"token", Auth.getAuthKey()},
                            {"device", Auth.UUID()},
                            {"is_blessed", Auth.getBlessed()},
                            {"username", Auth.getUsername()}
                        }}
                    };
                    // bless_url is only added for accounts that are not blessed.
                    if (! Auth.getBlessed()) {
                        (response["params"] as Hashtable).Add("bless_url", Auth.BlessURL());
                    }
                    Fentetec.SetPlayerStatus("Ready");
                }
                else
                {
                    response = new Hashtable {
                        {"message", "authorized"},
                        {"params", new Hashtable {
                            {"is_authorized", false},
                            {"error", "Not logged in"}
                        }}
                    };
                    Fentetec.SetPlayerStatus("Not logged in");
                }
                Fentetec.WriteToEditorSocket(JSONUtils.HashtableToJSON(response));
                break;

            case "login":
                string username = (string)dictParams["username"];
                string password = (string)dictParams["password"];
                // In debug builds with the bypass on, no login request is made and the editor gets
                // a fixed authorized reply at once.
                if (Debug.isDebugBuild && Fentetec.BYPASS_EDITOR_AUTHENTICATION)
                {
                    // Debug mode: dummy key back to the editor
                    response = new Hashtable {
                        {"message", "authorized"},
                        {"params", new Hashtable {
                            {"is_authorized", true},
                            {"token", "dummy-key"},
                            {"device", Auth.UUID()},
                            {"is_blessed", true},
                            {"username", "dummy-username"}
                        }}
                    };
                    Fentetec.WriteToEditorSocket(JSONUtils.HashtableToJSON(response));
                    Fentetec.SetPlayerStatus("Ready");
                }
                else
                {
                    Authenticate(username, password);
                }
                break;

            case "play_sample":
                // Note: don't use CreateOrUpdateSample here as we don't want to set a new uuid.
                element = GetObjectById((string)dictParams["id"]) as Element;
                // An element already recorded under this id is stopped and played again, so a
                // repeated play restarts it instead of creating a second one.
                if (element != null)
                {
                    element.Stop();
                }
                else
                {
                    element = chapter.PlayManualSample(dictParams);
                    objectsById.Add((string)dictParams["id"], element);
                }
                element.Play();
                break;

            case "play_playlist":
                // Params are forced to an auto-triggered oneshot with no start delay before the
                // element is built.
                dictParams["type"] = "oneshot";
                dictParams["auto_trigger"] = "True";
                dictParams["start_delay"] = "0";

                element = chapter.CreateOrUpdateElement(dictParams);
                if (element != null)
                {
                    // The indexer replaces any element already stored under this id.
                    objectsById[(string)dictParams["id"]] = element;
                    if (element is OneshotElement)
                    {
                        element.Play(0f, true);
                    }
                    else
                    {
                        element.Play();
                    }
                }
                break;

            case "play_mood":
                // Mood entries are stored by slug, the key the started and stopped listeners look
                // up, so their events reach the editor.
                foreach (SimpleJSON.JSONNode md in dictParams["moodelements"].AsArray)
                {
                    element = chapter.CreateOrUpdateElement(md["element"]);
                    element.setUIControlTarget(md["volume"].AsFloat, 3);
                    objectsById[element.Slug] = element;
                    element.Play(-1f);
                }
                break;

            case "skip_to_next_sample":
                element = GetObjectById((string)dictParams["id"]) as Element;
                if (element != null)
                {
                    element.SkipToNextPlaylistItem();
                }
                // After the skip, the mood elements are applied exactly as in play_mood.
                foreach (SimpleJSON.JSONNode md in dictParams["moodelements"].AsArray)
                {
                    element = chapter.CreateOrUpdateElement(md["element"]);
                    element.setUIControlTarget(md["volume"].AsFloat, 3);
                    objectsById[element.Slug] = element;
                    element.Play(-1f);
                }
                break;

            case "play_element":
                element = chapter.CreateOrUpdateElement(dictParams);
                if (element != null)
                {
                    objectsById[(string)dictParams["id"]] = element;
                    if (element is OneshotElement)
                    {
                        element.Play(0f, true);
                    }
                    else
                    {
                        element.Play();
                    }
                }
                break;

            case "stop_sample":
            case "stop_playlist":
            case "stop_element":
                // A non-empty string id stops that one element; otherwise id is read as an array
                // and each listed element is stopped. Unknown ids are ignored, and removal from
                // objectsById happens later in the element_stopped listener.
                if (!string.IsNullOrEmpty((string)dictParams ["id"])) {
                    element = GetObjectById((string)dictParams["id"]) as Element;
                    element?.Stop();
                } else {
                    SimpleJSON.JSONNode ids = dictParams ["id"].AsArray;
                    if( ids != null ) {
                        foreach (SimpleJSON.JSONNode eId in ids.AsArray){
                            element = GetObjectById (eId.Value) as Element;
                            element?.Stop ();
                        }
                    }
                }
                break;

            case "stop_mood":
                foreach (SimpleJSON.JSONNode md in dictParams["moodelements"].AsArray)
                {
                    // Mood elements are looked up in the chapter by element_id, not in
                    // objectsById.
                    element = chapter.getElement(md["element_id"].Value);
                    element?.Stop();
                }
                break;

            case "set_volume":
                float newMainVolume = dictParams["volume"].AsFloat;
                // The conductor is only notified when the volume actually changes.
                if (newMainVolume != Fentetec.mainVolume) {
                    Debug.Log ("Setting global/master volume to " + newMainVolume);
                    Fentetec.mainVolume = newMainVolume;
                    Fentetec.conductor.OnMainVolumeChange ();
                }
                break;

            case "set_element_volume":
                // Looks the element up in the chapter, so elements not started through this
                // handler can also be changed.
                element = chapter.getElement(dictParams["id"].Value);
                if (element != null)
                {
                    float new_volume = dictParams["volume"].AsFloat;
                    Debug.Log("Setting element volume of element " + element.Title + " to " + new_volume);
                    element.setUIControlTarget(new_volume, 0);
                }
                break;

            case "set_oneshot_volume":
                Fentetec.OneshotVolume(dictParams["volume"].AsFloat);
                Debug.Log("EditorCommandHandler:: Set oneshot volume to " + Fentetec.OneshotVolume());
                break;

            case "update":
                string id = dictParams["id"].Value;
                Debug.Log("Got an update command for item id: " + id);

                // Ids starting with "element" update an existing element and never create one. Ids
                // starting with "playlist" change that entry's gain range. Any other id is only
                // logged.
                if (id.StartsWith("element"))
                {
                    element = chapter.getElement(dictParams["id"].Value);
                    if (element != null)
                    {
                        chapter.CreateOrUpdateElement(dictParams);
                    }
                    break;
                }

                if (id.StartsWith("playlist"))
                {
                    playlistEntry = chapter.GetPlaylistEntryByUuid(dictParams["id"].Value);
                    if (playlistEntry != null)
                    {
                        playlistEntry.MinGain = dictParams["min_gain"].AsFloat;
                        playlistEntry.MaxGain = dictParams["max_gain"].AsFloat;
                    }
                    break;
                }

                break;

            default:
                Debug.Log("EditorCommandHandler:: Unknown message '" + dict["message"].Value + "'.");
                break;
        }
    }

    public virtual void Update()
    {
        float now = Time.time;
        float sinceLastRTI = now - lastRTITime;

        float sinceLastRTIAmp = now - lastRTIAmpTime;

        // Runs only for the game master, with a chapter and a connected editor socket.
        if (isGameMaster && chapter != null)
        {
            if (Fentetec.EditorSocketConnected())
            {
                // Amplitudes are sampled every rtiAmpSamplePeriod, 0.1 s by default.
                if (sinceLastRTIAmp > rtiAmpSamplePeriod) {
                    lastRTIAmpTime = now;
                    chapter.UpdateAmplitudes();
                }
                // State is sent after rtiUpdatePeriod, or after rtiMinUpdatePeriod when
                // addWaitToRTI is set. With the defaults, 0.3 s since the last send triggers a
                // send only if the flag is set, while 0.9 s always does.
                if (sinceLastRTI > rtiUpdatePeriod || (sinceLastRTI > rtiMinUpdatePeriod && addWaitToRTI))
                {
                    Hashtable rti = chapter.GetRTI();
                    // An empty state is not sent, but the timer and flag are still reset, so the
                    // next send waits a full period again.
                    if (rti.Keys.Count > 0)
                    {
                        Hashtable dict = new Hashtable {
                            { "message", "state" },
                            { "params", rti }
                        };
                        Fentetec.WriteToEditorSocket(JSONUtils.HashtableToJSON(dict));
                    }
                    lastRTITime = now;
                    addWaitToRTI = false;
                }
            }
        }
    }
}
