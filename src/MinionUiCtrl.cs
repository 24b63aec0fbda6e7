/*
 * Drives a Unity screen UI from fields assigned in the Inspector. Awake registers the instance in
 * Instance, and Start wires the button and slider listeners. Other code then calls the virtual
 * setters to push pin codes, URLs, names, invitations, activity log entries and images into the
 * screen. SetUiState switches windows by first resetting the background (except for audioPlayer)
 * and then starting a delayed coroutine that shows only the windows matching the state. Layout is
 * deferred through short coroutines: invitation and activity changes force a canvas update,
 * re-stack their rows, then run SetHeight to resize the audio player window to fit both lists.
 * Update watches for aspect ratio changes to resize the sound-set image, refreshes activity
 * elapsed times every two seconds, and shows EditorClient's user error text when one is set.
 */
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


[System.Serializable]
public class MinionUiCtrl : MonoBehaviour
{

    /// <summary>
    /// Assigned in Awake, so it holds the most recently awakened instance and is null before any
    /// Awake has run.
    /// </summary>
    public static MinionUiCtrl Instance;


    [Header("Text Fields")]
    [Tooltip("Device pin text field")]
    public Text txtDeviceLinkPinCode;

    [Tooltip("Device pin Human URL text field")]
    public Text txtDeviceLinkHumanPinUrl;

    [Tooltip("Device name text field")]
    public Text txtActiveDeviceName;

    [Tooltip("Device UUID text field")]
    public Text txtActiveDeviceUuid;

    [Tooltip("Follow URL")]
    public Text txtFollowUrl;

    [Tooltip("GM Text Field")]
    public Text txtGM;

    [Tooltip("Preload Text Field")]
    public Text txtPreloadStatus;

    [Tooltip("Current User")]
    public Text txtCurrentUser;

    /// <summary>
    /// Besides any version text, Update overwrites this with EditorClient's user error whenever
    /// that error is non-empty.
    /// </summary>
    [Tooltip("Version Text")]
    public Text txtVersion;

    [Tooltip("Title Text")]
    public GameObject txtTitle;

    // Unsupported Player UI
    public Text txtUnsupportedPlayerErrorMessage;
    /// <summary>
    /// Shows the human-readable upgrade URL; the URL actually opened is kept separately in
    /// playerUpgradeUrl.
    /// </summary>
    public Text txtUpgradePlayerUrl;

    [Header("Activity Log")]

    [Tooltip("Activity Log Container")]
    public GameObject ActivityContainer;

    /// <summary>
    /// Template row that shows the newest entry. RefreshActivityLog keeps any child with this
    /// object's name always visible, and every container child except btnOpenActivity must have a
    /// child named txtActivity.
    /// </summary>
    [Tooltip("Activity Log Row")]
    public GameObject ActivityRow;

    /// <summary>
    /// Holds the newest entry's description; its height also sets the container height while the
    /// log is collapsed.
    /// </summary>
    [Tooltip("Activity Log Description Text")]
    public Text txtActivityDesc;

    /// <summary>
    /// Shows the elapsed minutes for entry 0; while it is unassigned, SetActivityLog stores no
    /// first timestamp and UpdateActivityLogTimes does nothing.
    /// </summary>
    [Tooltip("Activity Log Time Text")]
    public Text txtActivityTime;

    [Tooltip("Activity Log expand Button")]
    public Button btnOpenActivity;

    /// <summary>
    /// Button sprite used while collapsed, inviting the user to expand.
    /// </summary>
    [Tooltip("Activity Log expand image")]
    public Sprite imgExpandActivity;

    /// <summary>
    /// Button sprite used while expanded.
    /// </summary>
    [Tooltip("Activity Log Collapse image")]
    public Sprite imgCollapseActivity;



    [Header("Invitations")]

    [Tooltip("Invitations Container")]
    public GameObject InvitationsContainer;

    /// <summary>
    /// Template row for invitations. Clones are named by invitation id, and RefreshInvitations
    /// skips any child carrying the template's name.
    /// </summary>
    [Tooltip("Invitation Row")]
    public GameObject InvitationRow;

    /// <summary>
    /// Holds only the creator of the most recently added invitation; each AddInvitation call
    /// overwrites it.
    /// </summary>
    [Tooltip("Invitations GM Name")]
    public Text txtInvitationsGMName;

    [Tooltip("Accept Invitation Button")]
    public Button btnAcceptInvitation;

    [Tooltip("Reject Invitation Button")]
    public Button btnRejectInvitation;


    [Header("Buttons")]

    [Tooltip("Device link button")]
    public Button btnLinkDevice;

    [Tooltip("Device Unlink button")]
    public Button btnUnlinkDevice;

    [Tooltip("Device activate button")]
    public Button btnActivateDevice;

    [Tooltip("Follow GM button")]
    public Button btnFollowGm;

    [Tooltip("Mute button")]
    public Button btnMute;

    [Tooltip("Current User Button")]
    public Button btnCurrentUser;

    /// <summary>
    /// Start wires it to openPlayerUpgradePage, and changeUiState sets it interactable whenever the
    /// error window field is assigned.
    /// </summary>
    public Button btnUpgradePlayerUrl;


    [Header("Images")]


    [Tooltip("start background image")]
    public RawImage imgStartBKG;

    [Tooltip("blured background image")]
    public RawImage imgBluredBKG;

    [Tooltip("soundset image")]
    public Image imgSoundSet;

    /// <summary>
    /// Hidden in Start and shown only after a sound-set height has been computed, either in Update
    /// or in updateimage.
    /// </summary>
    [Tooltip("soundset image border")]
    public GameObject imgSoundSetBorder;

    [Tooltip("Preload Image")]
    public Image imgPreloadFill;

    [Tooltip("Invitor Profile Image")]
    public RawImage imgInvitorProfile;

    [Tooltip("GM Profile Image")]
    public RawImage imgGMProfile;

    /// <summary>
    /// Its texture is copied onto imgBluredBKG whenever the default background is restored.
    /// </summary>
    [Tooltip("default background image")]
    public Sprite imgDefaultBKG;

    [Header("Windows")]

    [Tooltip("Start Window")]
    public GameObject startWindow;

    [Tooltip("Device Pin Window")]
    public GameObject devicePinWindow;

    [Tooltip("Audio Window")]
    public GameObject audioPlayerWindow;

    [Tooltip("Device Activate Window")]
    public GameObject deviceActivateWindow;

    [Tooltip("Follow GM Window")]
    public GameObject followGmWindow;

    [Tooltip("Background Window")]
    public GameObject bkgWindow;

    [Tooltip("Unsupported Player Error Window")]
    public GameObject unsupportedPlayerErrorWindow;


    /// <summary>
    /// Its value is saved under "onlinePlayerVolume" and drives AudioListener.volume.
    /// </summary>
    [Header("Volume Slider")]
    public Slider VolumeSlider;

    // Private members
    private string deviceLinkPinCode;
    /// <summary>
    /// Opened by the link button; the human URL is only displayed.
    /// </summary>
    private string linkDevicePinUrl;
    private string linkDevicePinHumanUrl;
    private string activeDeviceName;
    private string activeDeviceUuid;
    private string followGmUrl;
    /// <summary>
    /// Built in Start from Fentetec.URL_ROOT and opened by the current-user button.
    /// </summary>
    private string accountPageUrl;
    /// <summary>
    /// Set by ShowUnsupportedPlayerError and opened by btnUpgradePlayerUrl.
    /// </summary>
    private string playerUpgradeUrl;
    /// <summary>
    /// Toggled by the mute button; any slider value above zero clears it.
    /// </summary>
    private bool IsMute = false;
    /// <summary>
    /// Flipped by btnOpenActivity. RefreshActivityLog uses it to show or hide cloned rows and to
    /// pick the container height.
    /// </summary>
    public bool ActivityLogExpanded = false;

    /// <summary>
    /// Indexed like the activity log entries, so slot i belongs to the clone named activity(i) and
    /// slot 0 to the fixed time field.
    /// </summary>
    DateTime[] activityTime;
    /// <summary>
    /// Time.fixedTime of the last elapsed-time refresh; Update refreshes once more than two seconds
    /// have passed.
    /// </summary>
    private float lastUpdateTime;


    /// <summary>
    /// Width divided by height of the last downloaded sound-set texture; the preferred height is
    /// the current width divided by this.
    /// </summary>
    private float imgSoundsetRatio;
    private float lastAspectRatio;
    /// <summary>
    /// When set, Update recomputes the sound-set height on the next frame and then clears the flag.
    /// </summary>
    private bool updateSoundsetImage = false;

    //Unity functions
    public virtual void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Zeroes both offsets of the audio window's first child so it fills the window's rect.
    /// </summary>
    public void RemoveMargin()
    {
        this.audioPlayerWindow.transform.GetChild(0).GetComponent<RectTransform>().offsetMax = new Vector2(0, 0);
        this.audioPlayerWindow.transform.GetChild(0).GetComponent<RectTransform>().offsetMin = new Vector2(0, 0);
        return;

    }

    /// <summary>
    /// An offsetMax y of -10 leaves a 10-unit gap at the top of the first child.
    /// </summary>
    public void AddMargin()
    {
        this.audioPlayerWindow.transform.GetChild(0).GetComponent<RectTransform>().offsetMax = new Vector2(0, -10);
        this.audioPlayerWindow.transform.GetChild(0).GetComponent<RectTransform>().offsetMin = new Vector2(0, 0);
    }

    /// <summary>
    /// Both background raw images must already have a texture and an AspectRatioFitter, because
    /// their ratios are read from texture sizes here.
    /// </summary>
    public virtual void Start()
    {
        // Records the current aspect so Update reacts only to later changes.
        lastAspectRatio = Camera.main.aspect;
        // Ratio is texture width over height, for example 1920 by 1080 gives about 1.78.
        imgBluredBKG.GetComponent<AspectRatioFitter>().aspectRatio = (float)imgBluredBKG.GetComponent<RawImage>().texture.width / (float)imgBluredBKG.GetComponent<RawImage>().texture.height;
        imgStartBKG.GetComponent<AspectRatioFitter>().aspectRatio = (float)imgStartBKG.GetComponent<RawImage>().texture.width / (float)imgStartBKG.GetComponent<RawImage>().texture.height;
        imgSoundSetBorder.SetActive(false);
        accountPageUrl = Fentetec.URL_ROOT + "online/cp/";
        // Starts the audio window at screen height; SetHeight later grows or resets it.
        audioPlayerWindow.GetComponent<RectTransform>().sizeDelta = new Vector2(audioPlayerWindow.GetComponent<RectTransform>().sizeDelta.x, Screen.height);

        SetDefaulBKGImage();
        // The window switch runs in a coroutine after its wait, so it does not take effect inside
        // Start itself.
        SetUiState(UiState.start, 0.00f);
        // Clears the pin text; the link button stays disabled until SetDeviceLinkPinCode supplies
        // a pin.
        updateDeviceLinkPinCodeText("");
        if (btnLinkDevice != null)
        {
            btnLinkDevice.onClick.AddListener(onBtnLinkDevice_Clicked);
            setBtnLinkDeviceInteractable(false);
        }
        if(btnOpenActivity != null)
        {
            btnOpenActivity.onClick.AddListener(btnOpenActivity_Clicked);
        }
        if (btnUnlinkDevice != null)
        {
            btnUnlinkDevice.onClick.AddListener(onBtnUnlinkDevice_Clicked);
        }
        if (btnActivateDevice != null)
        {
            btnActivateDevice.onClick.AddListener(onBtnActivateDevice_Clicked);
        }
        if(btnUpgradePlayerUrl != null)
        {
            btnUpgradePlayerUrl.onClick.AddListener(openPlayerUpgradePage);
        }
        if (btnFollowGm != null)
        {
            btnFollowGm.onClick.AddListener(onBtnFollowGm_Clicked);
        }
        if (btnMute != null)
        {
            btnMute.onClick.AddListener(onBtnMute_Clicked);
        }
        if(VolumeSlider != null)
        {
            // Restores the saved volume, defaulting to 1.0. No listener is attached yet, so the
            // handler is called directly to apply it before the listener is added.
            VolumeSlider.value = PlayerPrefs.GetFloat("onlinePlayerVolume", 1.0f);
            Debug.Log("Setting default initial volume: " + VolumeSlider.value);
            onVolumeSlider_ValueChanged();
            VolumeSlider.onValueChanged.AddListener(delegate { onVolumeSlider_ValueChanged(); });
        }
        if (btnCurrentUser != null)
        {
            btnCurrentUser.onClick.AddListener(onBtnCurrentUser_Clicked);
        }

    }

    /// <summary>
    /// Applies the slider value to the global listener volume and persists it.
    /// </summary>
    public virtual void onVolumeSlider_ValueChanged()
    {
        AudioListener.volume = VolumeSlider.value;
        // Raising the volume un-mutes, but dragging it to zero does not set IsMute.
        if(VolumeSlider.value > 0)
        {
            IsMute = false;
            SetMuteButtonColors();
        }
        // For now we need to store it separately.
        PlayerPrefs.SetFloat("onlinePlayerVolume", AudioListener.volume);
    }
    public virtual void Update()
    {
        // Runs on the frame after the flag was set, so layout has given the image its new width: a
        // width of 300 with a ratio of 1.5 gives a height of 200.
        if (updateSoundsetImage == true)
        {
            imgSoundSet.GetComponent<LayoutElement>().preferredHeight = imgSoundSet.GetComponent<RectTransform>().sizeDelta.x * (float)1 / imgSoundsetRatio;
            updateSoundsetImage = false;
            imgSoundSetBorder.SetActive(true);
        }
        // On an aspect change, zeroing the height lets layout recompute the width this frame, and
        // the flag makes the next frame derive the height from it.
        if(Camera.main.aspect != lastAspectRatio)
        {
            lastAspectRatio = Camera.main.aspect;
            updateSoundsetImage = true;

            imgSoundSet.GetComponent<LayoutElement>().preferredHeight = 0;
        }
        // Time.fixedTime advances in fixed steps, so the refresh happens on the first frame more
        // than two seconds after the last one.
        if (Time.fixedTime - lastUpdateTime > 2.0f)
        {
            UpdateActivityLogTimes();
            lastUpdateTime = Time.fixedTime;
        }
        // Requires EditorClient.Instance to exist on every frame; once an error is set, the
        // version text is replaced each frame.
        if(!string.IsNullOrEmpty(EditorClient.Instance.userError))
        {
            txtVersion.gameObject.SetActive(true);
            txtVersion.text = EditorClient.Instance.userError;
        }
    }

    //Ui Elements functions

    private void setBtnLinkDeviceInteractable(bool val)
    {
        if (btnLinkDevice != null)
        {
            btnLinkDevice.interactable = val;
        }
    }
    /// <summary>
    /// This and the following update*Text helpers write only when the Inspector field is assigned,
    /// so unassigned fields are skipped without error.
    /// </summary>
    private void updateDeviceLinkPinCodeText(string text)
    {
        if (txtDeviceLinkPinCode != null)
        {
            txtDeviceLinkPinCode.text = text;
        }

    }
    private void updateDeviceLinkPinHumanUrlText(string text)
    {
        if (txtDeviceLinkHumanPinUrl != null)
        {
            txtDeviceLinkHumanPinUrl.text = text;
        }

    }

    private void updateFollowGmUrlText(string text)
    {
        if (txtFollowUrl != null)
        {
            txtFollowUrl.text = text;
        }

    }

    private void updateActiveDeviceNameText(string text)
    {
        if (txtActiveDeviceName != null)
        {
            txtActiveDeviceName.text = text;
        }
    }

    private void updateActiveDeviceUuidText(string text)
    {
        if (txtActiveDeviceUuid != null)
        {
            txtActiveDeviceUuid.text = text;
        }
    }

    private void updateGMText(string text)
    {
        if (txtGM != null)
        {
            txtGM.text = text;
        }
    }
    private void updateUserText(string text)
    {
        if (txtCurrentUser != null)
        {
            txtCurrentUser.text = text;
        }
    }

    private void onBtnLinkDevice_Clicked()
    {
        linkDevice();
    }

    private void onBtnCurrentUser_Clicked()
    {
        GotoAccountPage();
    }

    /// <summary>
    /// Flips the expanded state and re-stacks the rows, which also swaps the button sprite and
    /// resizes the window.
    /// </summary>
    private void btnOpenActivity_Clicked()
    {
        ActivityLogExpanded = !ActivityLogExpanded;
        StartCoroutine(RefreshActivityLog());
    }

    private void onBtnUnlinkDevice_Clicked()
    {
        UnlinkDevice();
    }

    private void onBtnActivateDevice_Clicked()
    {
        activateDevice();
    }

    private void onBtnFollowGm_Clicked()
    {
        followGm();
    }

    /// <summary>
    /// Un-muting restores the current slider value rather than any earlier volume, then the button
    /// colour is updated to match.
    /// </summary>
    private void onBtnMute_Clicked()
    {
        IsMute = !IsMute;
        if (IsMute)
        {
            AudioListener.volume = 0;
        }
        else
        {
            AudioListener.volume = VolumeSlider.value;
        }

        SetMuteButtonColors();
    }

    /// <summary>
    /// Opens whatever URL SetDeviceLinkPinUrl last stored.
    /// </summary>
    private void linkDevice()
    {
        Debug.Log(linkDevicePinUrl);
        Application.OpenURL(linkDevicePinUrl);
    }

    private void GotoAccountPage()
    {
        Application.OpenURL(accountPageUrl);

    }

    private void UnlinkDevice()
    {
        Debug.Log("Unlinking device");
        Fentetec.unlinkDevice();
    }

    private void activateDevice()
    {
        Fentetec.SetPlayerStatus("activating");
    }

    private void followGm()
    {
        Application.OpenURL(followGmUrl);
    }

    private void openPlayerUpgradePage()
    {
        Application.OpenURL(playerUpgradeUrl);
    }

    /// <summary>
    /// After the wait, each window is shown only for its own state, and bkgWindow is shown for
    /// every state except start. Calls with different delays finish in delay order, so the last one
    /// to finish decides what is visible.
    /// </summary>
    private IEnumerator changeUiState(UiState state, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        if (startWindow != null) { startWindow.SetActive(state == UiState.start); }
        if (bkgWindow != null) { bkgWindow.SetActive(state != UiState.start); }
        if (devicePinWindow != null) { devicePinWindow.SetActive(state == UiState.linkDevice); }
        if (audioPlayerWindow != null) { audioPlayerWindow.SetActive(state == UiState.audioPlayer); }
        if (deviceActivateWindow != null) { deviceActivateWindow.SetActive(state == UiState.deviceActivate); }
        if (followGmWindow != null) { followGmWindow.SetActive(state == UiState.linkupNotFollowing); }
        // btnUpgradePlayerUrl must be assigned whenever the error window is, since it is made
        // interactable here for every state.
        if (unsupportedPlayerErrorWindow != null) { unsupportedPlayerErrorWindow.SetActive(state == UiState.unsupportedPlayerError); 
            // re-enable the button if it was disabled when showing link.        
            this.btnUpgradePlayerUrl.interactable = true;
        }
    }


    /// <summary>
    /// For pin 1234 the text reads "Device Pin: 1234", and the link button becomes clickable.
    /// </summary>
    public virtual void SetDeviceLinkPinCode(string pin)
    {
        deviceLinkPinCode = pin;
        updateDeviceLinkPinCodeText("Device Pin: " + pin);
        setBtnLinkDeviceInteractable(true);
    }
    public virtual void SetDeviceLinkPinUrl(string url)
    {
        linkDevicePinUrl = url;
        Debug.Log("PIN URL: " + linkDevicePinUrl);
    }
    /// <summary>
    /// Only the display text uses this URL; the button opens linkDevicePinUrl.
    /// </summary>
    public virtual void SetDeviceLinkPinHumanUrl(string url)
    {
        linkDevicePinHumanUrl = url;
        Debug.Log("PIN Human URL: " + linkDevicePinHumanUrl);
        updateDeviceLinkPinHumanUrlText("Or visit " + linkDevicePinHumanUrl);
    }
    public virtual void SetFollowGmUrl(string url)
    {
        followGmUrl = url;
        updateFollowGmUrlText("Or visit " + followGmUrl);
    }
    public virtual void SetActiveDeviceName(string name)
    {
        activeDeviceName = name;
        updateActiveDeviceNameText(activeDeviceName);
    }
    public virtual void SetActiveDeviceUuid(string uuid)
    {
        activeDeviceUuid = uuid;
        updateActiveDeviceUuidText(activeDeviceUuid);
    }

    /// <summary>
    /// The human URL is shown while the real URL is stored for the upgrade button, then the error
    /// window is shown with no delay.
    /// </summary>
    public virtual void ShowUnsupportedPlayerError(string errorMessage, string playerUpgradeUrl, string playerUpgradeUrlHuman)
    {
        txtUnsupportedPlayerErrorMessage.text = errorMessage;
        txtUpgradePlayerUrl.text = playerUpgradeUrlHuman;
        this.playerUpgradeUrl = playerUpgradeUrl;

        SetUiState(UiState.unsupportedPlayerError, 0.0f);
    }


    /// <summary>
    /// Every state except audioPlayer first restores the default background and hides the sound-set
    /// image, so a downloaded sound-set picture stays visible only on the audio player.
    /// </summary>
    public virtual void SetUiState(UiState state, float waitTime = 0)
    {
        if(state != UiState.audioPlayer)
        {
            SetDefaulBKGImage();
        }
        StartCoroutine(changeUiState(state, waitTime));
    }

    /// <summary>
    /// Red marks muted and white marks unmuted; btnMute must be assigned.
    /// </summary>
    public virtual void SetMuteButtonColors()
    {
        if (IsMute == true)
        {
            btnMute.image.color = Color.red;
        }
        else
        {
            btnMute.image.color = Color.white;
        }
    }

    public virtual void SetGM(string GM)
    {
        updateGMText(GM);
    }

    public virtual void SetUser(string User)
    {
        updateUserText(User);
    }

    /// <summary>
    /// fillAmount is kept by Unity within 0 to 1, while the text shows the raw float, so 0.5
    /// displays as "0.5".
    /// </summary>
    public virtual void SetPreloadStatus(float percent)
    {
        if (imgPreloadFill != null)
        {
            imgPreloadFill.fillAmount = percent;
        }

        if (txtPreloadStatus != null)
        {
            txtPreloadStatus.text = percent.ToString();
        }
    }

    public virtual void SetGMProfileImg(string url)
    {
        if (imgGMProfile != null)
        {
            StartCoroutine(SetAvatarImage(imgGMProfile, url));
        }
    }

    public virtual void SetInvitorProfileImg(string url)
    {
        if (imgInvitorProfile != null)
        {
            StartCoroutine(SetAvatarImage(imgInvitorProfile, url));
        }
    }

    public virtual void SetInvitations(JSONNode invitations)
    {
        // Zero invitations hides the container and removes its rows. Any invitations are appended
        // as new rows without clearing the old ones.
        if (invitations.Count == 0)
        {
            InvitationsContainer.active = false;

            // Cleanup all children except the heading and the row template
            for (int i = 2; i < InvitationsContainer.transform.childCount; i++)
            {
                Destroy(InvitationsContainer.transform.GetChild(i).gameObject);
            }

        }
        else
        {
            // Each invitation restarts RefreshInvitations, so rows are re-stacked once per added
            // invitation.
            for (int i = 0; i < invitations.Count; i++)
            {
                AddInvitation(invitations[i]);
            }
        }

    }

    /// <summary>
    /// Shows the container and this invitation's creator and avatar, then appends a row clone named
    /// by its id so DeleteInvitation and RefreshInvitations can find it.
    /// </summary>
    public virtual void AddInvitation(JSONNode invitation)
    {
        InvitationsContainer.active = true;
        String type = invitation["type"].Value;
        String id = invitation["id"].Value;
        String created_by = invitation["created_by"].Value;
        String acceptUrl = invitation["accept_url"].Value;
        String rejectUrl = invitation["reject_url"].Value;
        String profileImgUrl = invitation["avatar_url"].Value;




        if (txtInvitationsGMName != null)
        {
            txtInvitationsGMName.text = created_by;
        }
        if (imgInvitorProfile != null)
        {
            StartCoroutine(SetAvatarImage(imgInvitorProfile, profileImgUrl));
        }

        // Setting the parent with worldPositionStays false keeps the template's local layout
        // values.
        GameObject inst = (GameObject)GameObject.Instantiate(InvitationRow);
        inst.active = true;
        inst.transform.SetParent(InvitationsContainer.transform, false);
        inst.name = id;
        StartCoroutine(RefreshInvitations());
    }

    /// <summary>
    /// string.Equals(object) is true only when id is a string with the same characters, so ids of
    /// other types match no row.
    /// </summary>
    public virtual void DeleteInvitation(System.Object id)
    {
        // Destroy takes effect at the end of the frame, so the rows left are counted here.
        int remaining = InvitationsContainer.transform.childCount;
        for (int i = 0; i < InvitationsContainer.transform.childCount; i++)
        {
            GameObject child = InvitationsContainer.transform.GetChild(i).gameObject;
            if (((RectTransform)child.GetComponent(typeof(RectTransform))).name.Equals(id))
            {
                Destroy(child.gameObject);
                remaining--;
            }
        }

        // Two remaining children are the heading and the template; for example, three children
        // with one match leaves two, so the container is hidden.
        if (remaining == 2)
        {
            InvitationsContainer.active = false;
        }

    }

    /// <summary>
    /// The short wait and the forced canvas update make the sizes read below reflect the rows added
    /// this frame.
    /// </summary>
    public virtual IEnumerator RefreshInvitations()
    {
        yield return new WaitForSeconds(0.01f);

        Canvas.ForceUpdateCanvases();
        RectTransform InvitationsContainerRT = (RectTransform)InvitationsContainer.GetComponent(typeof(RectTransform));
        float invitiationHeight = ((RectTransform)InvitationRow.GetComponent(typeof(RectTransform))).sizeDelta.y;

        int counter = 0;
        // Index 0 is skipped, and the template is skipped by name, so only clones are counted.
        for (int i = 1; i < InvitationsContainerRT.transform.childCount; i++)
        {
            RectTransform childRect = (RectTransform)InvitationsContainerRT.transform.GetChild(i).gameObject.GetComponent(typeof(RectTransform));
            if (childRect.name != InvitationRow.name)
            {
                counter += 1;
                // With a row height of 50, the first clone gets an offsetMax y of -50 and the
                // second -100.
                childRect.offsetMax = new Vector2(childRect.offsetMax.x, counter * invitiationHeight * -1);


            }
        }
        float newContainerSize = counter * invitiationHeight;
        // A fixed 60 units is added to the stacked rows: two rows of 50 give 160.
        InvitationsContainerRT.sizeDelta = new Vector2(InvitationsContainerRT.sizeDelta.x, newContainerSize + 60);
        StartCoroutine(SetHeight());


    }

    /// <summary>
    /// Grows the audio window to fit the activity block, the visible invitations and 100 extra
    /// units, or matches its parent's height when that sum fits.
    /// </summary>
    public virtual IEnumerator SetHeight()
    {
        yield return new WaitForSeconds(0.01f);


        int invitationHeight = 0;
        if (InvitationsContainer.active)
        {
            invitationHeight = (int)((RectTransform)InvitationsContainer.GetComponent(typeof(RectTransform))).sizeDelta.y;
        }

        // For example, an activity block of 400 with invitations of 160 gives 660, which exceeds a
        // parent of 600, so the window becomes 660 tall.
        if (((RectTransform)ActivityContainer.transform.parent.GetComponent(typeof(RectTransform))).sizeDelta.y + invitationHeight + 100 > ((RectTransform)audioPlayerWindow.transform.parent.GetComponent(typeof(RectTransform))).sizeDelta.y)
        {
            audioPlayerWindow.GetComponent<RectTransform>().sizeDelta = new Vector2(audioPlayerWindow.GetComponent<RectTransform>().sizeDelta.x, ((RectTransform)ActivityContainer.transform.parent.GetComponent(typeof(RectTransform))).sizeDelta.y + invitationHeight + 100);
        }
        else
        {
            audioPlayerWindow.GetComponent<RectTransform>().sizeDelta = new Vector2(audioPlayerWindow.GetComponent<RectTransform>().sizeDelta.x, ((RectTransform)audioPlayerWindow.transform.parent.GetComponent(typeof(RectTransform))).sizeDelta.y);
        }



    }

    /// <summary>
    /// Entry 0 goes into the fixed text fields and entries 1 onward become cloned rows, followed by
    /// a height refresh.
    /// </summary>
    public virtual void SetActivityLog(JSONNode activityLog)
    {
        // An empty log leaves the rows, the times and the layout unchanged.
        if (activityLog.Count == 0)
        {
            return;
        }
        // Ten extra slots stay at the default DateTime and have no matching row.
        activityTime = new DateTime[activityLog.Count + 10];




        String level = activityLog[0]["level"].Value;
        String description = activityLog[0]["description"].Value;
        DateTime timestamp;
        // If parsing fails, timestamp becomes DateTime.MinValue.
        DateTime.TryParse(activityLog[0]["timestamp"].Value, out timestamp);


        if (txtActivityDesc != null)
        {
            txtActivityDesc.text = description;
        }
        if (txtActivityTime != null)
        {
            activityTime[0] = timestamp;
        }

        RectTransform rowRT = (RectTransform)ActivityRow.GetComponent(typeof(RectTransform));
        LayoutElement ActivityContainerLayout = ActivityContainer.GetComponent<LayoutElement>();





        // Clones from an earlier call are cleared only when the new log has more than one entry.
        if (activityLog.Count > 1)
        {

            // Cleanup all children except txtActivityInfo and btnOpenActivity
            for (int i = 2; i < ActivityContainerLayout.transform.childCount; i++)
            {
                Destroy(ActivityContainerLayout.transform.GetChild(i).gameObject);
            }

            for (int i = 1; i < activityLog.Count; i++)
            {
                level = activityLog[i]["level"].Value;
                description = activityLog[i]["description"].Value;
                DateTime.TryParse(activityLog[i]["timestamp"].Value, out timestamp);


                GameObject inst = (GameObject)GameObject.Instantiate(ActivityRow);
                inst.transform.SetParent(ActivityContainer.transform, false);
                // UpdateActivityLogTimes finds rows by this name, so it must stay in step with the
                // activityTime index.
                inst.name = "activity(" + i + ")";

                // The template must have a child named txtActivity holding a Text.
                inst.transform.Find("txtActivity").GetComponent<Text>().text = description;
                activityTime[i] = timestamp;
            }


        }

        // Adjust height
        StartCoroutine(RefreshActivityLog());
    }



    /// <summary>
    /// Stacks every child except the button from the top, using each row's txtActivity height plus
    /// 25. Text heights of 40 and 60 give rows of 65 and 85, placed at 0 and -65, for a total of
    /// 150.
    /// </summary>
    public virtual IEnumerator RefreshActivityLog()
    {
        yield return new WaitForSeconds(0.01f);


        Canvas.ForceUpdateCanvases();

        LayoutElement ActivityContainerLayout = ActivityContainer.GetComponent<LayoutElement>();
        int newheight = 0;
        for (int i = 0; i < ActivityContainerLayout.transform.childCount; i++)
        {
            GameObject child = ActivityContainerLayout.transform.GetChild(i).gameObject;
            RectTransform childRect = child.GetComponent<RectTransform>();
            if (childRect.name != btnOpenActivity.name)
            {
                float rowHeight = child.transform.Find("txtActivity").gameObject.GetComponent<Text>().rectTransform.sizeDelta.y + 25;

                childRect.offsetMax = new Vector2(childRect.offsetMax.x, newheight * -1);
                childRect.sizeDelta = new Vector2(childRect.sizeDelta.x, rowHeight);

                newheight += (int)rowHeight;


                if (childRect.name != ActivityRow.name)
                {
                    // Clones are hidden while the log is collapsed; the template row showing entry
                    // 0 stays visible.
                    childRect.gameObject.active = ActivityLogExpanded;

                }


            }
        }

        if (ActivityLogExpanded)
        {

            // Continuing the example, an expanded log gets a minimum height of 160.
            ActivityContainerLayout.minHeight = newheight + 10;
            if (imgCollapseActivity != null)
            {
                btnOpenActivity.image.sprite = imgCollapseActivity;
            }

        }
        else
        {

            ActivityContainerLayout.minHeight = txtActivityDesc.rectTransform.sizeDelta.y + 35;
            if (imgExpandActivity != null)
            {
                btnOpenActivity.image.sprite = imgExpandActivity;
            }

        }

        // Resizes the window after the activity block has changed height.
        StartCoroutine(SetHeight());
    }


    /// <summary>
    /// Writes elapsed time for entry 0 into the fixed field and for each other slot into its
    /// activity(i) row's txtTime, skipping slots with no row.
    /// </summary>
    public virtual void UpdateActivityLogTimes()
    {

        if (txtActivityTime != null && activityTime != null)
        {
            for (int i = 0; i < activityTime.Length; i++)
            {
                if (i == 0)
                {
                    TimeSpan span = DateTime.Now - activityTime[i];
                    // TimeSpan.Minutes is only the minutes component, so 1 hour 5 minutes elapsed
                    // displays "5min".
                    txtActivityTime.text = span.Minutes.ToString() + "min";
                }
                else
                {
                    Transform activity = ActivityContainer.transform.Find("activity(" + i + ")");
                    if (activity != null)
                    {
                        TimeSpan span = DateTime.Now - activityTime[i];
                        activity.Find("txtTime").GetComponent<Text>().text = span.Minutes.ToString() + "min";
                    }
                }

            }
        }
    }



    /// <summary>
    /// Disabling the sound-set image and its LayoutElement takes it out of the layout; none of this
    /// happens while imgBluredBKG is unassigned.
    /// </summary>
    public virtual void SetDefaulBKGImage()
    {
        if (imgBluredBKG != null)
        {
            imgBluredBKG.texture = imgDefaultBKG.texture;
            imgSoundSet.enabled = false;
            imgSoundSet.GetComponent<LayoutElement>().enabled = false;
        }

    }
    /// <summary>
    /// Starts two downloads of the same URL, one into the blurred background texture and one into
    /// the sound-set sprite, provided both arguments are non-null.
    /// </summary>
    public virtual void SetSoundSetImg(string name, string url)
    {
        if (name != null && url != null)
        {
            if (imgBluredBKG != null)
            {
                StartCoroutine(SetAvatarImage(imgBluredBKG, url));
                // The image download is still running at this point, so this ratio is read from
                // whatever texture the background already has; SetAvatarImage sets it again from
                // the downloaded texture.
                imgBluredBKG.GetComponent<AspectRatioFitter>().aspectRatio = (float)imgBluredBKG.GetComponent<RawImage>().texture.width / (float)imgBluredBKG.GetComponent<RawImage>().texture.height;
            }
            if (imgSoundSet != null)
            {
                StartCoroutine(SetAvatarImageSprite(imgSoundSet, url));
            }
        }


    }

    /// <summary>
    /// Assigns whatever texture the request produced once it completes, and fits an image with an
    /// aspect ratio fitter to that texture.
    /// </summary>
    public virtual IEnumerator SetAvatarImage(RawImage img, string url)
    {
        WWW www = new WWW(url);
        yield return www;

        // The texture is read only after the request completes: 512 by 256 gives a fitter ratio of
        // 2.
        img.texture = www.texture;
        AspectRatioFitter fitter = img.GetComponent<AspectRatioFitter>();
        if (fitter != null)
        {
            fitter.aspectRatio = (float)img.texture.width / (float)img.texture.height;
        }
        // Disposed only after the texture has been assigned and measured.
        www.Dispose();
    }

    /// <summary>
    /// Builds a sprite covering the whole downloaded texture with a bottom-left pivot, then records
    /// its ratio so the height can follow the width.
    /// </summary>
    public virtual IEnumerator SetAvatarImageSprite(Image img, string url)
    {
        WWW www = new WWW(url);
        yield return www;

        img.sprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0, 0));
        img.preserveAspect = true;
        imgSoundsetRatio = (float)www.texture.width / (float)www.texture.height;
        www.Dispose();

        // Update and updateimage both recompute the height, so a later aspect change still
        // refreshes it.
        updateSoundsetImage = true;
        StartCoroutine(updateimage());
    }

    /// <summary>
    /// Re-enables the image and its layout element, waits so layout can assign a width, then sets
    /// the height to width divided by ratio and shows the border.
    /// </summary>
    private IEnumerator updateimage()
    {
        yield return new WaitForSeconds(0.01f);
        imgSoundSet.enabled = true;
        imgSoundSet.GetComponent<LayoutElement>().enabled = true;

        yield return new WaitForSeconds(0.01f);
        imgSoundSet.GetComponent<LayoutElement>().preferredHeight = imgSoundSet.GetComponent<RectTransform>().sizeDelta.x * (float)1 / imgSoundsetRatio;
        imgSoundSetBorder.SetActive(true);
    }



}
