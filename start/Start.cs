/*
 * Each scene is built in code and registered under a name; the name given on the command line is
 * loaded, and the loop then runs with standard input as its console. Root objects come from
 * Inactive and receive their components and fields while switched off. Their UI children come from
 * UI, Label, Button and Background, which add a RectTransform and parent the object without moving
 * it. Each builder activates its roots last, so no component on them wakes up before the wiring is
 * complete.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The start: it does the engine's part. It builds the two scenes as the engine would load them
/// (every object with its components and inspector fields, the placeholder art blank), registers
/// them for Application.LoadLevel, loads the one named on the command line and runs the engine
/// stand-in's loop with its console on standard input.
/// </summary>
public static class Start
{
    public static void Main(string[] args)
    {
        // Both builders are registered before LoadScene, so either name can be loaded here or
        // later by name.
        EngineLoop.RegisterScene("player", BuildPlayer);
        EngineLoop.RegisterScene("online", BuildOnlinePlayer);
        // With no argument the plain player is built; passing "online" builds the online player
        // instead.
        EngineLoop.LoadScene(args.Length > 0 ? args[0] : "player");
        // Standard input is handed to the loop as its console.
        EngineLoop.Run(Console.In);
    }

    /// <summary>
    /// The player: Fentetec and its GUI on one object, and a main camera. No EditorUI, so
    /// Fentetec.IS_SOUNDSET_CREATOR is false.
    /// </summary>
    public static void BuildPlayer()
    {
        MainCamera();

        // The object stays inactive from here until the SetActive at the end of this method, so
        // Fentetec, PrivoDor and the other components are only activated after every field below
        // has been assigned.
        GameObject go = Inactive("Fentetec", null);
        go.AddComponent<Fentetec>();
        PrivoDor ui = go.AddComponent<PrivoDor>();
        ui.mainSkin = new GUISkin();
        ui.chapterSkin = new GUISkin();
        // The chapter list rows are as high as the skin's button styles: the placeholder skin
        // gives them a height.
        foreach (string row in new string[] { "button", "activebutton", "bwbutton", "bwactivebutton", "dullbutton", "dullactivebutton" })
        {
            // The same 30 pixel height is set on all six row styles, so every row state is equally
            // tall.
            ui.chapterSkin.GetStyle(row).fixedHeight = 30;
        }
        ui.moodSkin = new GUISkin();
        ui.elementSkin = new GUISkin();
        // The element's Play button, with its ring, is as big as the skin's button style.
        ui.elementSkin.GetStyle("button").fixedWidth = 46;
        // Setting fixedWidth and fixedHeight to the same value makes the button a 46 by 46 square.
        ui.elementSkin.GetStyle("button").fixedHeight = 46;
        ui.oneshotSkin = new GUISkin();
        ui.shadowLabelSkin = new GUISkin();
        ui.dialogSkin = new GUISkin();
        ui.playRingTexture = Blank();
        ui.playRingMaterial = new Material();
        ui.splash = BlankSprite();
        ui.glowingGemTexture = Blank();
        // Notifications gets its own empty skin rather than sharing one of the PrivoDor skins.
        go.AddComponent<Notifications>().skin = new GUISkin();
        go.AddComponent<URIServer>();
        go.AddComponent<URIFileWatcher>();
        // This is the single activation point for the player scene.
        go.SetActive(true);
    }

    /// <summary>
    /// The online player: Fentetec with EditorUI and EditorClient, the uGUI screen of MinionUiCtrl
    /// with the scene controls, AudioVisCtrl and a main camera.
    /// </summary>
    public static void BuildOnlinePlayer()
    {
        MainCamera();

        // As in the player scene, Fentetec's object is filled in while inactive.
        GameObject go = Inactive("Fentetec", null);
        go.AddComponent<Fentetec>();
        EditorUI editorUI = go.AddComponent<EditorUI>();
        editorUI.mainSkin = new GUISkin();
        editorUI.bgTexture = Blank();
        go.AddComponent<EditorClient>();

        // The canvas is built inactive too, so every MinionUiCtrl field is assigned before the
        // canvas is switched on.
        GameObject canvas = Inactive("Canvas", null);
        canvas.AddComponent<Canvas>();
        MinionUiCtrl m = canvas.AddComponent<MinionUiCtrl>();
        Transform root = canvas.transform;

        m.bkgWindow = UI("bkgWindow", root);
        m.imgBluredBKG = Background("imgBluredBKG", m.bkgWindow.transform);
        m.startWindow = UI("startWindow", root);
        m.imgStartBKG = Background("imgStartBKG", m.startWindow.transform);
        // txtTitle holds a GameObject, so the Text's object is stored rather than the Text itself.
        m.txtTitle = Label("txtTitle", m.startWindow.transform, "Online Player").gameObject;
        // The version label hangs from the canvas root, not from the start window, so it stays
        // visible whichever window is shown.
        m.txtVersion = Label("txtVersion", root, "");
        m.imgDefaultBKG = BlankSprite();

        m.devicePinWindow = UI("devicePinWindow", root);
        m.txtDeviceLinkPinCode = Label("txtDeviceLinkPinCode", m.devicePinWindow.transform, "");
        m.txtDeviceLinkHumanPinUrl = Label("txtDeviceLinkHumanPinUrl", m.devicePinWindow.transform, "");
        m.btnLinkDevice = Button("btnLinkDevice", m.devicePinWindow.transform, "Link this device");

        m.deviceActivateWindow = UI("deviceActivateWindow", root);
        m.txtActiveDeviceName = Label("txtActiveDeviceName", m.deviceActivateWindow.transform, "");
        m.txtActiveDeviceUuid = Label("txtActiveDeviceUuid", m.deviceActivateWindow.transform, "");
        m.btnActivateDevice = Button("btnActivateDevice", m.deviceActivateWindow.transform, "Activate");

        m.followGmWindow = UI("followGmWindow", root);
        m.txtFollowUrl = Label("txtFollowUrl", m.followGmWindow.transform, "");
        m.btnFollowGm = Button("btnFollowGm", m.followGmWindow.transform, "Follow");

        m.unsupportedPlayerErrorWindow = UI("unsupportedPlayerErrorWindow", root);
        m.txtUnsupportedPlayerErrorMessage = Label("txtUnsupportedPlayerErrorMessage", m.unsupportedPlayerErrorWindow.transform, "");
        m.txtUpgradePlayerUrl = Label("txtUpgradePlayerUrl", m.unsupportedPlayerErrorWindow.transform, "");
        m.btnUpgradePlayerUrl = Button("btnUpgradePlayerUrl", m.unsupportedPlayerErrorWindow.transform, "Upgrade");

        m.audioPlayerWindow = UI("audioPlayerWindow", root);
        // The player controls sit under an extra "content" object inside the audio player window,
        // not directly in the window.
        Transform player = UI("content", m.audioPlayerWindow.transform).transform;
        m.imgSoundSet = UI("imgSoundSet", player).AddComponent<Image>();
        m.imgSoundSet.gameObject.AddComponent<LayoutElement>();
        m.imgSoundSetBorder = UI("imgSoundSetBorder", player);
        m.txtGM = Label("txtGM", player, "");
        m.imgGMProfile = UI("imgGMProfile", player).AddComponent<RawImage>();
        m.btnCurrentUser = Button("btnCurrentUser", player, "");
        m.txtCurrentUser = Label("txtCurrentUser", m.btnCurrentUser.transform, "");
        m.btnMute = Button("btnMute", player, "Mute");
        m.VolumeSlider = UI("VolumeSlider", player).AddComponent<Slider>();
        m.btnUnlinkDevice = Button("btnUnlinkDevice", player, "Unlink");
        m.txtPreloadStatus = Label("txtPreloadStatus", player, "");
        m.imgPreloadFill = UI("imgPreloadFill", player).AddComponent<Image>();

        // The activity rows: the template row holds the first entry, cloned rows the others.
        Transform activityPanel = UI("ActivityPanel", player).transform;
        m.ActivityContainer = UI("ActivityContainer", activityPanel);
        m.ActivityContainer.AddComponent<LayoutElement>();
        m.ActivityRow = UI("ActivityRow", m.ActivityContainer.transform);
        m.txtActivityDesc = Label("txtActivity", m.ActivityRow.transform, "");
        m.txtActivityTime = Label("txtTime", m.ActivityRow.transform, "");
        // The open-activity button is a sibling of the rows inside the container, not part of a
        // row.
        m.btnOpenActivity = Button("btnOpenActivity", m.ActivityContainer.transform, "Activity");
        m.imgExpandActivity = BlankSprite();
        m.imgCollapseActivity = BlankSprite();

        m.InvitationsContainer = UI("InvitationsContainer", player);
        Label("txtInvitations", m.InvitationsContainer.transform, "Invitations");
        m.InvitationRow = UI("InvitationRow", m.InvitationsContainer.transform);
        m.txtInvitationsGMName = Label("txtInvitationsGMName", m.InvitationRow.transform, "");
        m.imgInvitorProfile = UI("imgInvitorProfile", m.InvitationRow.transform).AddComponent<RawImage>();
        m.btnAcceptInvitation = Button("btnAcceptInvitation", m.InvitationRow.transform, "Accept");
        m.btnRejectInvitation = Button("btnRejectInvitation", m.InvitationRow.transform, "Reject");
        // Both the template row and its container start hidden.
        m.InvitationRow.SetActive(false);
        m.InvitationsContainer.SetActive(false);

        // The scene controls, each on its button.
        GameObject privacyWindow = UI("PrivacyWindow", root);
        Label("txtPrivacy", privacyWindow.transform, "Please accept the Privacy Policy to continue");
        // The privacy controller lives on its own object and only holds a reference to the window
        // it manages.
        CheckPrivacyAcceptedCtrl privacy = UI("PrivacyCtrl", root).AddComponent<CheckPrivacyAcceptedCtrl>();
        privacy.m_PrivacyWindow = privacyWindow;
        Button("btnAcceptPrivacy", privacyWindow.transform, "Accept").onClick.AddListener(privacy.AcceptPrivacyPolicy);

        Button help = Button("btnHelp", root, "Help");
        GoToUrlCtrl goToUrl = help.gameObject.AddComponent<GoToUrlCtrl>();
        // The help button opens this fixed address.
        goToUrl.m_Url = "https://soundapp.example/help/";
        help.onClick.AddListener(goToUrl.GoToUrl);

        Button quit = Button("btnQuit", root, "Quit");
        // The Quit component is added to the button's own object and wired to its click in one
        // step.
        quit.onClick.AddListener(quit.gameObject.AddComponent<QuitApplicationCtrl>().Quit);

        Button loadByName = Button("btnLoadPlayer", root, "Player");
        LoadSceneCtrl byName = loadByName.gameObject.AddComponent<LoadSceneCtrl>();
        // This button selects its scene by name, and the next one selects by index 0.
        byName.m_SceneName = "player";
        loadByName.onClick.AddListener(byName.LoadSceneWithName);

        Button loadByIndex = Button("btnLoadPlayerByIndex", root, "Player (by index)");
        LoadSceneCtrl byIndex = loadByIndex.gameObject.AddComponent<LoadSceneCtrl>();
        byIndex.m_SceneIdx = 0;
        loadByIndex.onClick.AddListener(byIndex.LoadSceneWithIdx);

        AudioVisCtrl vis = UI("AudioVis", root).AddComponent<AudioVisCtrl>();
        // The RawImage is added to the AudioVis object itself and then assigned to the
        // controller's field.
        vis.rawImage = vis.gameObject.AddComponent<RawImage>();

        // Fentetec's object is activated before the canvas, so the canvas components come up
        // second.
        go.SetActive(true);
        canvas.SetActive(true);
    }

    /// <summary>
    /// Objects are built inactive and activated once their fields are set, so Awake sees a loaded
    /// scene, as in the engine.
    /// </summary>
    static GameObject Inactive(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        // The object is deactivated right after it is created, before any component is added to
        // it.
        go.SetActive(false);
        if (parent != null)
        {
            // With worldPositionStays set to false, the object keeps its local position under the
            // new parent.
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    static void MainCamera()
    {
        new GameObject("Main Camera").AddComponent<Camera>();
    }

    static GameObject UI(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        // The RectTransform is added before parenting, so the object is placed under its parent as
        // a UI element.
        go.AddComponent<RectTransform>();
        // UI objects are not deactivated themselves; because their parent is inactive, they stay
        // inactive in the hierarchy until the root is switched on.
        go.transform.SetParent(parent, false);
        return go;
    }

    static Text Label(string name, Transform parent, string text)
    {
        Text t = UI(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    static Button Button(string name, Transform parent, string text)
    {
        GameObject go = UI(name, parent);
        go.AddComponent<Image>();
        // Each button's caption is a child Text object named "Text".
        Label("Text", go.transform, text);
        return go.AddComponent<Button>();
    }

    static RawImage Background(string name, Transform parent)
    {
        RawImage image = UI(name, parent).AddComponent<RawImage>();
        image.texture = Blank();
        // Each background also gets an AspectRatioFitter.
        image.gameObject.AddComponent<AspectRatioFitter>();
        return image;
    }

    // Missing art is a blank placeholder.
    static Texture2D Blank()
    {
        // Every placeholder is a new 16 by 16 texture, so no two fields share one.
        return new Texture2D(16, 16);
    }

    static Sprite BlankSprite()
    {
        // The sprite covers the whole 16 by 16 texture, with its pivot at the bottom-left corner.
        return Sprite.Create(Blank(), new Rect(0, 0, 16, 16), new Vector2(0, 0));
    }
}
