/*
 * Drives the application's main immediate-mode screen. Awake publishes the instance, and Start
 * sizes the window on first run and builds one-pixel textures. Update advances per-frame animation
 * state: the background crossfade, the mask fade, the chapter panel slide, the gem glow and search
 * results. OnGUI reads that state to lay out and draw the chapter panel, main panel, dashboard,
 * dialogs and debug overlay. Nearly all state is static, so other scripts and the delegates built
 * here read and write it directly between frames. Drawing relies on paired pushSkin/popSkin and
 * BeginGUIGroup/EndGUIGroup calls, whose own stacks let nested code restore the previous skin and
 * find the absolute screen rect of the current group.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

///////////////////////////////////////////////
// The main UI thingie.
///////////////////////////////////////////////

[Serializable]
public class PrivoDor : MonoBehaviour {

  // Styles
  public GUISkin mainSkin;
  public GUISkin chapterSkin;
  public GUISkin moodSkin;
  public GUISkin elementSkin;
  public GUISkin oneshotSkin;
  public GUISkin shadowLabelSkin;
  public GUISkin dialogSkin;

  /// <summary>
  /// Components are written as 0-255 values divided by 255 to give Unity's 0-1 range. Start bakes
  /// this colour and the background colour into one-pixel textures, so changing them after Start
  /// does not change those textures.
  /// </summary>
  public Color progressBarColor = new Color(163f/255f, 0f/255f, 13f/255f, 1f);
  public Color progressBarBgColor = new Color(63f/255f, 60f/255f, 54f/255f, 1f);
  public Texture2D playRingTexture; 
  public Material playRingMaterial;
  public Sprite splash;
  public Texture2D glowingGemTexture;

  /// <summary>
  /// Toggle for the mood edit tie line; the value is only declared in this class.
  /// </summary>
  public bool drawMoodEditTieLine = true;

  /// <summary>
  /// Invisible button area that toggles the chapter panel. It is relative to the main panel's
  /// top-left corner, because OnGUI draws it inside a group opened on mainPanelRect. The glowing
  /// gem is drawn over roughly the same corner.
  /// </summary>
  public Rect soundsetPanelToggleHotspot = new Rect(0,0,50,50);

  // Soundset UI layout
  public int moodPanelVerticalOffset = 30;

  // Skin stack
  public static Stack<GUISkin> skins = new Stack<GUISkin>();

 	// Layout
  public static int chapterColumnWidth = 142;
  /// <summary>
  /// Base width of the mood column. DrawMainPanel uses 90% of it when the scaled screen is narrower
  /// than fullUIMinWidth, so 200 becomes 180.
  /// </summary>
  public static int moodColumnWidth = 200;

  /// <summary>
  /// Width of the mood editor panel, which DrawMoodEditorPanel uses instead of the width of the
  /// rect it is given.
  /// </summary>
  public static int moodEditorColumnWidth = 404;

  /// <summary>
  /// Share of the width left after the mood column that goes to the element panel when both
  /// right-hand panels fit. For example, 600 leftover gives 300, which is then clamped between
  /// elementPanelMinWidth and elementPanelMaxWidth.
  /// </summary>
  public static float elementProportion = 1f / 2;

  /// <summary>
  /// Minimum widths for the two right-hand panels. If the leftover width is below their sum (220 +
  /// 220 = 440), DrawMainPanel shows only one of them and asks for the element/oneshot toggle.
  /// </summary>
  public static int elementPanelMinWidth = 220;
  public static int elementPanelMaxWidth = 540;
  public static int oneshotPanelMinWidth = 220;
  /// <summary>
  /// Height reserved at the bottom of the screen for the dashboard. The soundset area is the screen
  /// minus this strip.
  /// </summary>
  public static int dashboardHeight = 50;

  /// <summary>
  /// When set, the main content area shows the mood editor instead of the three-column view.
  /// EnableURIMode clears it.
  /// </summary>
  public static bool isEditingMoods = false;
  
  /// <summary>
  /// Latch for the debug hotkey, so one press flips showDebugPanel only once.
  /// </summary>
  bool showDebugKeysDown;
  public bool showDebugPanel = false;
  /// <summary>
  /// Frames per second, measured by Update over windows of just over one second.
  /// </summary>
  int currentFps = 0;
  int fpsFrameCount = 0;
  float lastFpsTime = 0f;

  /// <summary>
  /// Counters incremented elsewhere. OnGUI reports them and resets both to zero each time the debug
  /// panel is drawn, so they show counts since the previous debug draw.
  /// </summary>
  public static int boundingRectCacheHits = 0;
  public static int boundingRectCacheMisses = 0;

  /// <summary>
  /// Shared horizontal swipe tracker. Start limits it to a strip covering the chapter column plus
  /// 100 units. OnGUI reads its xCurrent to drag the panel and passes its Update a callback that
  /// opens or closes the chapter panel.
  /// </summary>
  public static SwipeTracker swipeTracker = new SwipeTracker(30f, 100f);
  public static DoubleClickTracker dblClickTracker = new DoubleClickTracker(0.5f);

  /// <summary>
  /// Only shown in the debug panel in this class.
  /// </summary>
  public static string splashTex = "";

  // Background transitions
  public static Texture2D bgTextureOld;
  /// <summary>
  /// Three-slot crossfade. setBackgroundTexture queues a texture in Next. Update promotes Next to
  /// Current and Current to Old once the previous blend has finished. drawBackground draws Old
  /// opaque with Current on top at alpha bgTextureBlend.
  /// </summary>
  public static Texture2D bgTextureCurrent;
  public static Texture2D bgTextureNext;
  /// <summary>
  /// Blend progress from 0 to 1. Update eases it only while it is below 0.99, and only then accepts
  /// the next queued texture.
  /// </summary>
  public static float bgTextureBlend = 1f;
  /// <summary>
  /// Fraction of the remaining distance to 1 covered each frame. With 0.3 the blend goes 0, 0.3,
  /// 0.51, 0.657, and so on. The remaining gap is 0.7 to the power n, so it passes 0.99 after about
  /// 13 frames.
  /// </summary>
  public static float bgTextureBlendFactor = 0.3f;

  // Textures used for UI elements
  public static Texture2D progressBarBgTexture;
  /// <summary>
  /// One-pixel textures created in Start and stretched to draw progress bars and horizontal rules.
  /// </summary>
  public static Texture2D progressBarTexture;
  public static Texture2D horizontalRuleTexture;
  /// <summary>
  /// One-pixel black texture used for alpha masks and as the background when no soundset is
  /// current. The background code never destroys it because it is shared.
  /// </summary>
  public static Texture2D blackTexture;

  // Generic graphics callback stack
  public static Stack<Rect> guiGroupRects = new Stack<Rect>();
  /// <summary>
  /// Absolute rect of the innermost group opened with BeginGUIGroup. Start sets it to the full
  /// scaled screen as the outermost frame, and guiGroupRects holds the enclosing frames.
  /// </summary>
  public static Rect currGuiGroupRect = new Rect(0,0,0,0);

  // To avoid littering the code with has*, gets and sets
  // This is how other scripts can access the PrivoDor.
  public static PrivoDor Instance;

  // Editor mask
  public static bool showingMainPanelMask = false;
  /// <summary>
  /// Alpha of the dark mask over the main panel. It is set to 0.3 when preloading starts, then
  /// multiplied by one minus mainPanelMaskBlendFactor each frame. With 0.5 it goes 0.3, 0.15,
  /// 0.075, and after five halvings it is about 0.0094, so the next frame switches the mask off.
  /// </summary>
  public static float mainPanelMaskAlpha = 0f;
  public static float mainPanelMaskBlendFactor = 0.5f;

  // Soundset info (purchase view, basically)
  public static bool showSoundsetInfo = false;

  // All the screen space (inc. soundset info panel)
  public static Rect screenRect = new Rect(0,0,0,0);

  // Full UI
    // This is just shy of the lowest supported resolution (800x480), allowing for some scaling
  public static int fullUIMinWidth = 800;

  // Soundset panel functionality
  public static bool showCompactUI = false;
  /// <summary>
  /// showChapterPanel is the user's choice in compact mode and hideChapterPanel the choice in full
  /// mode. The slide target is the full column width when (compact and show) or (full and not
  /// hide), otherwise 0.
  /// </summary>
  public static bool showChapterPanel = false;
  public static bool hideChapterPanel = false;
  public static bool showElementPanel = false;
  public static bool chapterPanelTransitioning = false;
  /// <summary>
  /// Position of the chapter panel's right edge, from 0 (hidden) to chapterColumnWidth (fully
  /// shown). It starts fully shown.
  /// </summary>
  public static float chapterPanelCurrentPos = chapterColumnWidth;
  /// <summary>
  /// Signed per-frame velocity of the slide. Update adds 2 per frame towards the target and zeroes
  /// it on overshoot.
  /// </summary>
  public static float chapterPanelCurrentSpeed = 0f;
  /// <summary>
  /// Set on the first manual toggle or swipe. Until then the gem hint glows whenever the panel is
  /// fully hidden.
  /// </summary>
  public static bool chapterPanelHasBeenToggled = false;

  public static float gemGlowAlpha = 0f;
  /// <summary>
  /// Phase of the glow sine. Advancing it 0.1 per frame gives a period of about 63 frames (2π /
  /// 0.1).
  /// </summary>
  public static float gemGlowCount = 0f;

  public static bool elementPanelTransitioning = false;

  // show the element toggle
  public static bool drawElementToggle = false;

  // Last screen width (for detecting rotation)
  public static int lastScreenWidth = 0;
  /// <summary>
  /// One-shot column width from the last DrawMainPanel call. OnGUI uses it for the dashboard's
  /// second argument on wide, non-mobile screens.
  /// </summary>
  public static float oneshotPanelWidth = 0f;

  // API Stuff
  public static bool uriModeEnabled = false;

	// Controls needed for debugging
  public static OneshotButton renderStepUpButton = new OneshotButton(KeyCode.UpArrow);
  public static OneshotButton renderStepDownButton = new OneshotButton(KeyCode.DownArrow);
  public static int renderStepMax = 0;
  public static string renderLast = "";

  /// <summary>
  /// Backspace sets uiDebugEnabled in Update. OnGUI clears it at the end of its next call, so code
  /// that checks it sees it set for only one OnGUI call.
  /// </summary>
  public static OneshotButton triggerUIDebug = new OneshotButton(KeyCode.Backspace);
  /// <summary>
  /// Right arrow skips the preview audio by 10 seconds, but only when the DEBUG flag is on.
  /// </summary>
  public static OneshotButton ffAudio = new OneshotButton(KeyCode.RightArrow);

  public static bool uiDebugEnabled = false;

  /// <summary>
  /// Zoom percentage. resetScaling divides it by 100, so 100 means a scale of 1.0 and 150 means
  /// 1.5.
  /// </summary>
  public static int uiZoomLevel = 100;

  // Search term
  public static string currentSoundsetSearchTerm = "";
  /// <summary>
  /// Term the current results were computed for. Update reruns the search only when the current
  /// term differs from it.
  /// </summary>
  public static string lastSoundsetSearchTerm = "";

  // Store matching soundsets from search
  public static List<ChapterOptions> soundsetSearchResults = null;

  /// <summary>
  /// Publishes this component as the static Instance, so static helpers such as DrawInfoPanel and
  /// the dialog builders can reach its skins and textures.
  /// </summary>
  public virtual void Awake() {
    Instance = this;
  }

  /// <summary>
  /// When the LastRunTime preference is absent, resizes the window to about two thirds of the
  /// desktop in a 16:9 shape. On every start it then builds the one-pixel textures and sets the
  /// outermost GUI group and the swipe area.
  /// </summary>
  public virtual void Start() {
    SettingsDialog.CheckZoomLevel();
    if (!PlayerPrefs.HasKey("LastRunTime")) {
      // Lower bound of 1024x576 scaled by the high-DPI factor. Neither dimension is set below it.
      double minHeight = 576 * GUIScaler.high_dpi_scale;
      double minWidth = 1024 * GUIScaler.high_dpi_scale;
      double screenWidth = Screen.currentResolution.width;
      double screenHeight = Screen.currentResolution.height;
      // Taller than 16:9 (height/width above 0.5625), so width drives. For example, 1920x1200 at
      // scale 1 gives width max(1024, 1278.7) = 1278.7 and height max(576, 719.3) = 719.3.
      if (screenHeight / screenWidth > 0.5625) {
        screenWidth = Math.Max(minWidth, screenWidth * 0.666);
        screenHeight = Math.Max(minHeight, screenWidth * 0.5625);
      } else {
        // Equal to or wider than 16:9, so height drives. For example, 2560x1080 gives height
        // max(576, 719.3) = 719.3 and width max(1024, 719.3 / 0.5625) = 1278.7.
        screenHeight = Math.Max(minHeight, screenHeight * 0.666);
        screenWidth = Math.Max(minWidth, screenHeight / 0.5625);
      }
      // The casts truncate, so 1278.7x719.3 becomes 1278x719. The false argument requests windowed
      // mode.
      Screen.SetResolution((int)screenWidth, (int)screenHeight, false);
      Debug.Log("Set resolution: width=" + screenWidth + "; height=" + screenHeight);
    }

    // Make the graphics
    progressBarBgTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
    progressBarBgTexture.SetPixel(0, 0, progressBarBgColor);
    progressBarBgTexture.Apply();

    progressBarTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
    progressBarTexture.SetPixel(0, 0, progressBarColor);
    progressBarTexture.Apply();

    horizontalRuleTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
    horizontalRuleTexture.SetPixel(0, 0, new Color(255,255,255,0.5f));
    horizontalRuleTexture.Apply();

		blackTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
    blackTexture.SetPixel(0, 0, new Color(0,0,0,1f));
    blackTexture.Apply();	
		
    // Outermost group frame, so offsets added in BeginGUIGroup build up from the screen origin.
    currGuiGroupRect = new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight());

    // Swipes are tracked only in a strip as wide as the chapter column plus 100 units, ending 60
    // units above the bottom of the screen.
    swipeTracker.setRect(new Rect(0, 0, chapterColumnWidth+100, GUIScaler.ScreenHeight()-60));

    // DEBUG builds start with the debug panel open.
    if (Fentetec.DEBUG) {
      showDebugPanel = true;
    }
  }

  /// <summary>
  /// Reapplies GUI scaling from the zoom percentage. Update calls it whenever the screen width
  /// changes.
  /// </summary>
  public static void resetScaling() {
    GUIScaler.Initialize(uiZoomLevel / 100.0f, 440.0f);
  }

  /// <summary>
  /// Runs once per frame before OnGUI and advances all time-based UI state. Every easing step here
  /// is per frame, with no elapsed-time factor, so animation speed follows the frame rate.
  /// </summary>
  public virtual void Update() {
    // Draws the privacy policy while HasAccepted reports 0 and GetActiveDialog returns an empty
    // name.
    if (PrivacyPolicyWindow.HasAccepted() == 0 && DialogManager.GetActiveDialog() == "") {
      PrivacyPolicyWindow.Draw();
    }
    fpsFrameCount++;
    float now = Time.time;

    // Once more than a second has passed, FPS is the frames counted divided by the seconds
    // elapsed. For example, 75 frames over 1.25 seconds gives 60.
    if (now - lastFpsTime > 1f) {
      currentFps = (int)((float)fpsFrameCount / (now - lastFpsTime));
      fpsFrameCount = 0;
      lastFpsTime = now;
    }

    /////////////////////////////////////////
    // Resize events
    /////////////////////////////////////////
    if (Screen.width != lastScreenWidth) {
      lastScreenWidth = Screen.width;
      resetScaling();
    }

    /////////////////////////////////////////
    // Transition bg textures if required
    /////////////////////////////////////////
    if (bgTextureBlend < 0.99f) {
      bgTextureBlend += bgTextureBlendFactor * (1f - bgTextureBlend);
      if (bgTextureBlend > 1f) {
        bgTextureBlend = 1f;
      }
    } else if (bgTextureNext) {
      if( bgTextureOld && bgTextureOld != blackTexture ) { 
        DestroyImmediate(bgTextureOld);
      }
      bgTextureOld = bgTextureCurrent;
      bgTextureCurrent = bgTextureNext;
      bgTextureNext = null;
      // Restarting the blend at 0 makes the new current texture fade in over the previous one,
      // which stays drawn as Old.
      bgTextureBlend = 0f;
    }
	
    /////////////////////////////////////////
    // Hotkeys for showing stats
    /////////////////////////////////////////
    if (Input.GetKeyDown(KeyCode.BackQuote)) {
      if (!showDebugKeysDown) {
        showDebugKeysDown = true;
        showDebugPanel = !showDebugPanel;
      }
    } else {
      showDebugKeysDown = false;
    }

		/////////////////////////////////////////
    // Fade in/out the editing state mask
    /////////////////////////////////////////
    ChapterOptions _cops = ChapterManager.GetCurrentSoundset();
    // While the current chapter is preloading, the main panel is dimmed at 0.3 alpha. Once
    // preloading ends, the alpha decays by mainPanelMaskBlendFactor each frame, and the mask turns
    // off after it drops to 0.01 or below.
    if (_cops != null && _cops.chapter != null && _cops.chapter.IsPreloading()) {
      if (!showingMainPanelMask) {
        showingMainPanelMask = true;
        mainPanelMaskAlpha = 0.3f;
      }
    } else {
      if (showingMainPanelMask) {
        if (mainPanelMaskAlpha > 0.01f) {
          mainPanelMaskAlpha -= mainPanelMaskBlendFactor * mainPanelMaskAlpha;
        } else {
          showingMainPanelMask = false;
        }
      }
    }

    /////////////////////////////////////////
    // toggle the chapter panel if resizing
    /////////////////////////////////////////
    bool screenTooSmall = GUIScaler.ScreenWidth() < fullUIMinWidth;
    
    // Below fullUIMinWidth in scaled units the UI goes compact. Entering compact mode starts a
    // slide whenever the panel was not hidden in full mode, so it can settle on the compact
    // target.
    if (screenTooSmall) {
      if (!showCompactUI) {
        showCompactUI = true;
        if (!hideChapterPanel) { 
          chapterPanelTransitioning = true;
        }
      }
    } else if (showCompactUI) {
      showCompactUI = false;
      // Leaving compact mode slides only when showChapterPanel equals hideChapterPanel. Those are
      // exactly the cases where the compact target (show) and the full target (not hide) differ.
      if (( showChapterPanel && hideChapterPanel) || (!showChapterPanel && !hideChapterPanel)) {
        chapterPanelTransitioning = true;
      }
    }

    /////////////////////////////////////////
    // Handle the chapter panel transitions
    /////////////////////////////////////////
    if (_cops != null && DialogManager.GetActiveDialog() == "" && chapterPanelTransitioning) {

      // Target position
      float chapterPanelTarget = 0;
      // Target rule: shown when (compact and showChapterPanel) or (full and not hideChapterPanel),
      // otherwise 0.
      if((showCompactUI && showChapterPanel) || (!showCompactUI && !hideChapterPanel)) {
        chapterPanelTarget = chapterColumnWidth;
      }

      // Distance from target
      float d_vt = chapterPanelTarget - chapterPanelCurrentPos;

      // Boost speed
      chapterPanelCurrentSpeed += Mathf.Sign(d_vt) * 2f;

      // Update position
      chapterPanelCurrentPos += chapterPanelCurrentSpeed;

      // Measure new distance from target
      float nd_vt = chapterPanelTarget - chapterPanelCurrentPos;  

      // Have we reached the target?
      if ((Mathf.Abs(chapterPanelCurrentSpeed) < 1f && Mathf.Abs(nd_vt) < 1f)) {
        // Yes, finish off
        chapterPanelCurrentPos = chapterPanelTarget;
        chapterPanelTransitioning = false;
      } else {
        // Opposite signs before and after the step mean the target was passed. Snapping with zero
        // speed stops the panel oscillating around it, and a few small steps later the finish
        // condition holds.
        if (d_vt * nd_vt < 0) {        
          // Crossed over the boundary, stop moving completely
          chapterPanelCurrentPos = chapterPanelTarget;
          chapterPanelCurrentSpeed = 0f;
        }
      }

    }

    // Animate the glowing hint
    if ((!chapterPanelHasBeenToggled && chapterPanelCurrentPos == 0f) || gemGlowAlpha > 0f) {
      gemGlowCount += 0.1f;
      gemGlowAlpha = 0.85f * Mathf.Sin(gemGlowCount);
    }

    /////////////////////////////////////////
    // API Stuff
    /////////////////////////////////////////
    if (!Fentetec.IsMobileDevice() && Fentetec.Instance.isURIModeEnabled()) {
      // On non-mobile builds that allow it, keypad plus or the equals key turns on URI mode.
      // Escape below closes an open dialog first and leaves URI mode only when no dialog is open.
      if (!uriModeEnabled && (Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Equals))) {
        EnableURIMode();
      }
    }

    if (Input.GetKeyDown(KeyCode.Escape)) {
      if (DialogManager.GetActiveDialog() != "") {
        DialogManager.HideActiveDialog();
      } else if (uriModeEnabled) {
        DisableURIMode();
        Notifications.Notify("3rd party app integration mode cancelled");
      }
    }

    // On-device rendering debugging
    if (renderStepUpButton.IsPressed()) {
      // Raises renderStepMax on the up-arrow press; the down arrow below lowers it.
      renderStepMax++;
    } else if (renderStepDownButton.IsPressed()) {
      renderStepMax--;
      // Clamps the step count so repeated down presses cannot go below zero.
      if (renderStepMax < 0) {
      renderStepMax = 0;
      }
    } 

    // For general debugging
    if (triggerUIDebug.IsPressed()) {
      Debug.Log("UI DEBUG STARTED!");
      uiDebugEnabled = true;
    }

    // For chapter preview testing
    if (Fentetec.DEBUG && ffAudio.IsPressed()) {
      Debug.Log("Fast forwarding audio by 10 seconds...");
      Fentetec.conductor.skipAudio(10);
    }

    // For search filtering
    if (currentSoundsetSearchTerm != null && (currentSoundsetSearchTerm != lastSoundsetSearchTerm)) {
      if (currentSoundsetSearchTerm == "") {
        soundsetSearchResults = null;
      } else {
        soundsetSearchResults = Fentetec.soundsetSearchEngine.Find(currentSoundsetSearchTerm);
      }
      lastSoundsetSearchTerm = currentSoundsetSearchTerm;
    }

  }

  /// <summary>
  /// Draws the mood editor moodEditorColumnWidth wide and at the given height, at the origin of the
  /// enclosing group, using the mood skin for its duration.
  /// </summary>
  public static void DrawMoodEditorPanel(Rect rect) {

    Rect moodPanelRect = new Rect(0, 0, moodEditorColumnWidth, rect.height);

    pushSkin(Instance.moodSkin);
    BeginGUIGroup(moodPanelRect);
    MoodPanel.Draw(moodPanelRect);
    EndGUIGroup();
    popSkin();
  }

  /// <summary>
  /// Splits the given width into mood, element and one-shot columns and draws each in its own group
  /// and skin. Returns true when only one right-hand panel was drawn. parentRect supplies the
  /// GUI-space origin of rect, because the trackers take absolute rects rather than group-relative
  /// ones.
  /// </summary>
  public virtual bool DrawMainPanel(Rect rect, Rect parentRect) {
    
    // Decide element/oneshot panel layout
    int moodWidth = moodColumnWidth;
    // In compact widths the mood column shrinks to 90%, for example from 200 to 180.
    if (GUIScaler.ScreenWidth() < fullUIMinWidth) {
      moodWidth = (int)(moodWidth * 0.9f);
    }
    // Width left for the element and one-shot columns after the mood column.
    int leftoverWidth = (int)(rect.width - moodWidth);
    int elementWidth = 0;
    int oneshotWidth = 0;

    int panelVerticalOffset = 0;

    // Will we need the element/oneshot panel toggle?
    drawElementToggle = false;

    // There is not enough room for both minimums (440), so one panel fills the leftover width,
    // chosen by showElementPanel, and the toggle is requested. For example, a 580-wide rect with a
    // 180 mood column leaves 400 for that one panel.
    if (leftoverWidth < (elementPanelMinWidth + oneshotPanelMinWidth)) {
      drawElementToggle = true;
      panelVerticalOffset = 0;
      if (showElementPanel) {
        // Floors the single panel at its minimum width, even when less width is left.
        elementWidth = (int)Mathf.Round(leftoverWidth);
        if (elementWidth < elementPanelMinWidth) {
          elementWidth = elementPanelMinWidth;
        }
        oneshotWidth = 0;
      } else {
        elementWidth = 0;
        oneshotWidth = (int)Mathf.Round(leftoverWidth);
        if (oneshotWidth < oneshotPanelMinWidth) {
          oneshotWidth = oneshotPanelMinWidth;
        }
      } 
    } else {
      // Both panels fit, so the leftover is split by elementProportion and clamped. A leftover of
      // 1300 gives an element width of 650, clamped to 540, and a one-shot width of 760. A
      // leftover of 460 gives 230 and 230.
      elementWidth = (int)Mathf.Round(leftoverWidth * elementProportion);
      if (elementWidth < elementPanelMinWidth) {
        elementWidth = elementPanelMinWidth;
      }
      if (elementWidth > elementPanelMaxWidth) {
        elementWidth = elementPanelMaxWidth;
      }
      oneshotWidth = leftoverWidth - elementWidth;
      if (oneshotWidth < oneshotPanelMinWidth) {
        oneshotWidth = oneshotPanelMinWidth;
      }
    }

    // Columns sit left to right: mood, then element, then one-shot, each starting at the previous
    // column's xMax.
    Rect moodPanelRect = new Rect(0, 0, moodWidth, rect.height); // vertical mood pool
    Rect elementPanelRect = new Rect(moodPanelRect.xMax, panelVerticalOffset, elementWidth, rect.height-panelVerticalOffset); 
    Rect oneshotPanelRect = new Rect(elementPanelRect.xMax, panelVerticalOffset, oneshotWidth, rect.height-panelVerticalOffset); 

    // GUI-space origin of rect, added to the column offsets to give the trackers absolute rects.
    int offsetX = (int)parentRect.x;
    int offsetY = (int)parentRect.y;

    BeginGUIGroup(moodPanelRect);
    pushSkin(Instance.moodSkin);
    MoodPanel.Draw(new Rect(0, 0, moodPanelRect.width, moodPanelRect.height));
    popSkin();
    EndGUIGroup();

    if (elementWidth > 0) {
      BeginGUIGroup(elementPanelRect);
      pushSkin(Instance.elementSkin);
      ElementPanel.Draw(new Rect(0, 0, elementPanelRect.width, elementPanelRect.height));
      // The tracker rect is absolute: the parent origin plus the mood column width, at the element
      // column's size.
      ElementPanel.elementTracker.setRect(new Rect(offsetX + moodPanelRect.width, offsetY, elementPanelRect.width, elementPanelRect.height));
      popSkin();
      EndGUIGroup();
    }

    if (oneshotWidth > 0) {
      BeginGUIGroup(oneshotPanelRect);
      pushSkin(Instance.oneshotSkin);
      OneshotPanel.Draw(new Rect(0, 0, oneshotPanelRect.width, oneshotPanelRect.height));
      // The one-shot tracker sits after both the mood and element columns.
      OneshotPanel.oneshotTracker.setRect(new Rect(offsetX + moodPanelRect.width + elementPanelRect.width, offsetY, oneshotPanelRect.width, oneshotPanelRect.height));
      popSkin();
      EndGUIGroup();
    }

    // Bottom UI at the bottom of the OneshotPanel
    OneshotSlider.DrawBottom(oneshotPanelRect);

    // Kept for OnGUI, which passes it to the dashboard.
    oneshotPanelWidth = oneshotWidth;

    // Tell whatever called us whether we should draw rounded corners
    if (elementWidth == 0 || oneshotWidth == 0) {
      return true;
    } else {
      return false;
    }

  }

  /// <summary>
  /// Unity calls this for every GUI event, often several times per frame. Layout and button
  /// handling run on each call, while texture drawing is limited to Repaint events. Animation state
  /// is advanced in Update, and button handlers such as the hotspot can only run here.
  /// </summary>
  public virtual void OnGUI () {
    GUIScaler.Begin();
		
    GUI.depth = 2; // Draw under any other UI elements (bug fix for editor mood element add?)
    // mainSkin is pushed for the whole call and popped at the end, so every nested push must be
    // matched by a pop before then.
    pushSkin(mainSkin);

    screenRect = new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight());

    if (Fentetec.conductor != null) {

      // Until the chapter list has loaded, only the splash is drawn, with no panels or dashboard.
      if (!ChapterManager.hasLoaded) {

        drawSplash();

      } else {

        ChapterOptions _cops = ChapterManager.GetCurrentSoundset();

        //////////////////////////////////////////////
        // Calculate rects for chapter/mainpanel/etc
        //////////////////////////////////////////////

        // Full rect for soundset UI
        Rect globalRect = new Rect(screenRect.xMin, screenRect.yMin, screenRect.width, screenRect.height-dashboardHeight);

        // The 'box' style gives us some good defaults
        GUIStyle boxStyle = GUI.skin.GetStyle("box");

        // The chapter panel rect
        Rect chapterPanelRect = new Rect(0,0,0,0);

        // Starts from the animated position and adds a swipe offset for this call only. The stored
        // position is unchanged, so releasing the swipe without triggering the callback springs
        // back.
        float chapterPanelTarget = chapterPanelCurrentPos;

        // Panel swipe
        if (!chapterPanelTransitioning) {
          // A swipe in progress drags the panel only when it is at rest, fully hidden or fully
          // shown. The offset grows logarithmically: a drag of 100 moves it 15 × ln(100), about
          // 69.
          if (chapterPanelCurrentPos == 0 && swipeTracker.xCurrent > 0) {
            chapterPanelTarget += 15f * Mathf.Log(swipeTracker.xCurrent);
          } else if (chapterPanelCurrentPos == chapterColumnWidth && swipeTracker.xCurrent < 0) {
            chapterPanelTarget -= 15f * Mathf.Log(-swipeTracker.xCurrent);
          }
        }

        // Inset panel
        if (chapterPanelTarget > 0) {
          // The panel slides in from the left with its right edge at the target. A target of 70
          // shows only the rightmost 70 units of a 142-wide column.
          chapterPanelRect = new Rect(chapterPanelTarget - chapterColumnWidth, globalRect.yMin, chapterColumnWidth, globalRect.height);
        }
        // The main panel begins where the chapter panel ends. A hidden panel's empty rect has xMax
        // 0, so the main panel then spans the full width.
        Rect mainPanelRect = new Rect(chapterPanelRect.xMax, globalRect.yMin, globalRect.width - chapterPanelRect.xMax, globalRect.height);
        // Insets the content by the box style's padding so it sits inside the border drawn later.
        Rect mainPanelContentRect = new Rect(
          mainPanelRect.xMin + boxStyle.padding.left, 
          mainPanelRect.yMin + boxStyle.padding.top, 
          mainPanelRect.width - boxStyle.padding.horizontal, 
          mainPanelRect.height - boxStyle.padding.vertical
        );

        //////////////////////////////////////////////
        // Draw the background texture
        //////////////////////////////////////////////
        drawBackground(mainPanelRect);

			  /////////////////////////////////////////
        // Fade background
        /////////////////////////////////////////
        if (showingMainPanelMask) {
          // Dims the main panel, extended by the box style's right and bottom margins.
          // drawAlphaMask below then dims the panel itself again at the same alpha.
          if (Event.current.type.Equals(EventType.Repaint)) {
            Color prevColor = GUI.color;
            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, mainPanelMaskAlpha);
            GUI.DrawTexture(new Rect(mainPanelRect.xMin, mainPanelRect.yMin, mainPanelRect.width + boxStyle.margin.right, mainPanelRect.height + boxStyle.margin.bottom), blackTexture, ScaleMode.ScaleAndCrop, false);
            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, prevColor.a);

            drawAlphaMask(mainPanelRect, mainPanelMaskAlpha);
          }
        }

        //////////////////////////////////////////////
        // Draw the chapter panel
        //////////////////////////////////////////////
        if (chapterPanelTarget > 0) {
          BeginGUIGroup(chapterPanelRect);
          ChapterPanel.Draw(new Rect(0,0,chapterPanelRect.width,chapterPanelRect.height));
          EndGUIGroup();
        }

        ////////////////////////////////////////////////////////
        // Draw main panel, a title and soundset-specific UI
        ////////////////////////////////////////////////////////
        if (_cops != null) {

          BeginGUIGroup(mainPanelContentRect);

          // Block clicking on the main panel if it's being blurred
          Rect bgRect = new Rect(0, 0, Mathf.Max(mainPanelContentRect.width, 350), mainPanelContentRect.height);
          // While the mask shows, an invisible full-area button is drawn before any content and
          // uses the click, so controls drawn after it in this group do not receive it.
          if (showingMainPanelMask) {
            if (GUI.Button(bgRect, "", "fpsLabel")) {
              Event.current.Use();
            }
          }

          // A playable, loaded chapter gets the info teaser, the mood editor or the main columns,
          // in that priority. Otherwise download or purchase messages are shown, but only when no
          // dialog is open.
          if (_cops.canPlay() && _cops.chapter != null) {
	          // Purchase teaser
	          if (showSoundsetInfo) {
	            DrawPurchaseTeaser(_cops, bgRect);
	          
	          // Edit mood
	          } else if (isEditingMoods) {

	            DrawMoodEditorPanel(bgRect);

	          // Main soundset panel
	          } else {
	            DrawMainPanel(bgRect, mainPanelContentRect);
            }
          } else {

            if (DialogManager.GetActiveDialog() == "") {
              DrawInfoMessages(bgRect);
            }
          }

          EndGUIGroup();
        }

        // With no soundset, queues the shared black background, which is never destroyed, and
        // shows a placeholder panel unless a dialog is open.
        if (ChapterManager.GetCurrentSoundset() == null) {
          setBackgroundTexture(blackTexture);
       
          if (DialogManager.GetActiveDialog() == "") {
            DrawInfoPanel(mainPanelContentRect, "No active SoundSet", null, new PrivoDorControl[0]);
          }
        }

        //////////////////////////////////////////////
        // Draw border around main panel
        //////////////////////////////////////////////
        GUI.Box(mainPanelRect, "");

        //////////////////////////////////////////////
        // Soundset panel toggle hotspot
        //////////////////////////////////////////////
        BeginGUIGroup(mainPanelRect);
        // The hotspot flips the choice for the current mode (show in compact mode, hide in full
        // mode) and starts the slide. It also stops the gem hint from restarting.
        if (GUI.Button(soundsetPanelToggleHotspot, "", "fpsLabel")) {
          if (showCompactUI) {
            showChapterPanel = !showChapterPanel;
          } else {
            hideChapterPanel = !hideChapterPanel;
          }
          chapterPanelTransitioning = true;
          chapterPanelHasBeenToggled = true;
        } 
        EndGUIGroup();

        // The gem is drawn 3 units outside the panel's top-left corner at the current glow alpha,
        // with the previous alpha restored afterwards.
        if (Event.current.type.Equals(EventType.Repaint)) {
          Color prevColor = GUI.color;
          GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, gemGlowAlpha);
          GUI.DrawTexture(new Rect(mainPanelRect.xMin - 3, mainPanelRect.yMin - 3, 62, 58), Instance.glowingGemTexture);
          GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, prevColor.a);
        }
      
        //////////////////////////////////////////////
        // Draw dashboard
        //////////////////////////////////////////////
        Dashboard.Draw(new Rect(screenRect.xMin, screenRect.yMax - dashboardHeight, screenRect.width, dashboardHeight), Convert.ToInt32(Fentetec.IsMobileDevice() || screenRect.width < 850 ? 0 : oneshotPanelWidth + boxStyle.padding.right));
        
      }


      // Dialogs are drawn after everything else, over a full-screen black mask at 0.3 alpha.
      if (DialogManager.GetActiveDialog() != "") {
        drawAlphaMask(screenRect, 0.3f);
        DialogManager.OnGUI(screenRect);
      }

      //////////////////////////////////////////////
      // Swipe panel
      //////////////////////////////////////////////
      swipeTracker.Update(delegate(float magnitude) {
        if (magnitude > 0 && !showChapterPanel) {
          hideChapterPanel = false;
          showChapterPanel = true;
          chapterPanelTransitioning = true;
          chapterPanelHasBeenToggled = true;
          chapterPanelCurrentPos += 15f * Mathf.Log(magnitude - 20f);
        } else if (magnitude < 0 && !hideChapterPanel) {
          showChapterPanel = false;
          hideChapterPanel = true;
          chapterPanelTransitioning = true;
          chapterPanelHasBeenToggled = true;
          chapterPanelCurrentPos -= 15f * Mathf.Log(-magnitude - 20f);
        }
      }, null);

      //////////////////////////////////////////////
      // Global debug panel
      //////////////////////////////////////////////
      if (showDebugPanel) {

        // Collects one line per stat, joined with newlines by DrawDebugPanel.
        List<string> debugLines = new List<string>();

        debugLines.Add(currentFps + " fps");
        debugLines.Add("installMode: " + Application.installMode);
        debugLines.Add("Root URL: " + Fentetec.URL_ROOT);
        debugLines.Add("GPU: " + SystemInfo.graphicsDeviceName);
        debugLines.Add("Screen Width: " + Screen.currentResolution.width);
        debugLines.Add("Screen Height: " + Screen.currentResolution.height);
        debugLines.Add("Screen DPI: " + Screen.dpi);
        debugLines.Add("High DPI scale: " + GUIScaler.high_dpi_scale);
        debugLines.Add("Scale: " + GUIScaler.scale);
        debugLines.Add("App Width: " + GUIScaler.ScreenWidth());
        debugLines.Add("App Height: " + GUIScaler.ScreenHeight());
        debugLines.Add("orient: " + Screen.orientation);
        debugLines.Add("splash: " + splashTex);

        if (Fentetec.sampleMemoryManager != null) {
          debugLines.Add("preloaded " + Fentetec.sampleMemoryManager.GetSampleCount() + " samples");
          float usage = Fentetec.sampleMemoryManager.GetSampleMemoryUsage() / 1024 / 1024;
          debugLines.Add("sample mem usage: " + usage + "/" + Fentetec.MAX_SAMPLE_MEMORY_USAGE + "MB");
        }

        debugLines.Add("WWW Active: " + FentetecUtils.wwwConcurrencyCount);
        debugLines.Add("Local Queued: " + FentetecUtils.wwwLocalRequestQueue.Count);
        debugLines.Add("Remote Queued: " + FentetecUtils.wwwRemoteRequestQueue.Count);

        debugLines.Add("showCompactUI: " + showCompactUI);
        debugLines.Add("showChapterPanel: " + showChapterPanel);
        debugLines.Add("hideChapterPanel: " + hideChapterPanel);
        debugLines.Add("panelCurrentPos: " + chapterPanelCurrentPos);
        debugLines.Add("swipe x: " + swipeTracker.xCurrent);

        debugLines.Add("URI Mode: " + uriModeEnabled);
        debugLines.Add("renderStepMax: " + renderStepMax);
        debugLines.Add("renderLast: " + renderLast);

        debugLines.Add("boundingRectCacheHits: " + boundingRectCacheHits);
        debugLines.Add("boundingRectCacheMisses: " + boundingRectCacheMisses);
        // Resetting here makes the next debug draw show only the hits and misses since this one.
        boundingRectCacheHits = 0;
        boundingRectCacheMisses = 0;

        debugLines.Add("mainVol: " + Fentetec.mainVolume);
        debugLines.Add("currVol: " + Fentetec.currentVolume);

        DrawDebugPanel(debugLines.ToArray());
      }
    }

    // UI debugging?
    if (uiDebugEnabled) {
      // Clearing at the end of this call limits the UI debug window to one OnGUI call after the
      // key press.
      Debug.Log("UI DEBUG FINISHED!");
      uiDebugEnabled = false;
    }

    popSkin();

    GUIScaler.End();

	}
	
	/// <summary>
	/// Darkens rect with the black texture at the given alpha, on Repaint events only. The GUI
	/// colour's alpha is restored afterwards so later drawing is unaffected.
	/// </summary>
	public static void drawAlphaMask(Rect rect, float alpha) {
        if (Event.current.type.Equals(EventType.Repaint)) {
          Color prevColor = GUI.color;
          GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, alpha);
          GUI.DrawTexture(rect, blackTexture, ScaleMode.ScaleAndCrop, false);
          GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, prevColor.a);
        }
	}

  /// <summary>
  /// Saves the active skin and switches to the new one. Every push must be matched by popSkin in
  /// the same call, or later pops restore the wrong skin.
  /// </summary>
  public static void pushSkin(GUISkin skin) {
    skins.Push(GUI.skin);
    GUI.skin = skin;
  }

  /// <summary>
  /// Restores the last saved skin and returns it. With an empty stack it sets GUI.skin to null and
  /// returns that.
  /// </summary>
  public static GUISkin popSkin() {
    if (skins.Count > 0) {
      GUI.skin = skins.Pop();
    } else {
      GUI.skin = null;
    }
    return GUI.skin;
  }

  /// <summary>
  /// Opens a Unity GUI group, which makes later coordinates relative to rect, and records the
  /// group's absolute position by adding the parent's offset. A group at (10,20) inside one at
  /// (100,50) is recorded at (110,70).
  /// </summary>
  public static void BeginGUIGroup(Rect rect) {
    GUI.BeginGroup(rect);
    rect.x += currGuiGroupRect.x;
    rect.y += currGuiGroupRect.y;
    guiGroupRects.Push(currGuiGroupRect);
    currGuiGroupRect = rect;
  }

  /// <summary>
  /// Must pair with BeginGUIGroup. The Count check stops an unmatched call from popping an empty
  /// stack; in that case the current rect stays as it is.
  /// </summary>
  public static void EndGUIGroup() {
    GUI.EndGroup();
    if (guiGroupRects.Count > 0) {
      currGuiGroupRect = guiGroupRects.Pop();
    }
  }

  /// <summary>
  /// Absolute rect of the innermost open group, for code that needs screen positions while drawing
  /// inside nested groups.
  /// </summary>
  public static Rect GetCurrentGUIGroup() {
    return currGuiGroupRect;
  }

  /// <summary>
  /// Entering URI mode also leaves mood editing and tells the user that Escape exits.
  /// </summary>
  public static void EnableURIMode() {
    uriModeEnabled = true;
    isEditingMoods = false;
    Notifications.Notify("3rd party app integration mode enabled. Hit ESC to exit.");
  }

  public static void DisableURIMode() {
    uriModeEnabled = false;
  }

  /// <summary>
  /// Queues t for the crossfade. A texture already queued but not yet promoted is destroyed and
  /// replaced, unless it is the black texture, so only the latest request survives. Passing the
  /// texture already queued does nothing. The argument is cast to Texture2D, so any other Texture
  /// type throws.
  /// </summary>
  public static void setBackgroundTexture(Texture t) {
    if (bgTextureNext == t) {
      return;
    }

    if (bgTextureNext && bgTextureNext != blackTexture) { 
      DestroyImmediate(bgTextureNext);
    }
    
    bgTextureNext = (Texture2D)t;
  }

  /// <summary>
  /// Draws the retiring background opaque, then the current one on top at the blend alpha, so the
  /// current one fades in over the old. Repaint events only.
  /// </summary>
  public virtual void drawBackground(Rect MainPanelRect) {

    if (Event.current.type.Equals(EventType.Repaint)) {

      if (bgTextureOld) { 
        GUI.DrawTexture(MainPanelRect, bgTextureOld, ScaleMode.ScaleAndCrop, false);
      }
    
      if (bgTextureCurrent) {
        Color prevColor = GUI.color;
        GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, bgTextureBlend);
        GUI.DrawTexture(MainPanelRect, bgTextureCurrent, ScaleMode.ScaleAndCrop, false);
        GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, prevColor.a);
      }

    }
  }

  /// <summary>
  /// Fills the scaled screen with the splash sprite's texture, cropped to keep its aspect ratio and
  /// alpha-blended.
  /// </summary>
  public virtual void drawSplash() {

    if (Event.current.type.Equals(EventType.Repaint)) {

      Texture2D tex = splash.texture;

      GUI.DrawTexture(new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight()), tex, ScaleMode.ScaleAndCrop, true);
    }

  }

  /// <summary>
  /// Builds a heading, a rule, an optional body with its own rule, then a horizontal row with the
  /// yes and no buttons, and shows it as the active dialog 400 wide. In this overload the yes
  /// callback takes a ChapterOptions; data is passed to both buttons.
  /// </summary>
  public static void ShowConfirmationDialog(string title, string text, string yes_label, Action<ChapterOptions> yes_func, string no_label, Action no_func, object data) {

    PrivoDorLayout layout = new PrivoDorLayout("GenericConfirmationDialog");
    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLabel(title, "headingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10)
    });

    // The body section and its second rule are left out when text is null or empty.
    if (text != null && text != "") {
      layout.addChildren(new PrivoDorControl[]{
        new PrivoDorLabel(text, "multilinelabel").setWordWrap(true).setHeightFromContent(),
        new PrivoDorSpacer(0, 10),
        new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
        new PrivoDorSpacer(0, 10)
      });
    }

    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLayout().addChildren(new PrivoDorControl[]{
        new PrivoDorButton(yes_label).setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(yes_func, data),
        new PrivoDorButton(no_label).setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(no_func, data)
      }).setDirection(UILayoutDirection.Horiz)
    });

    DialogManager.SetActiveDialog("GenericConfirmationDialog", layout, 400, Instance.dialogSkin, true);
  }

  /// <summary>
  /// Same layout as the overload above, but with a parameterless yes callback.
  /// </summary>
  public static void ShowConfirmationDialog(string title, string text, string yes_label, Action yes_func, string no_label, Action no_func, object data) {

    PrivoDorLayout layout = new PrivoDorLayout("GenericConfirmationDialog");
    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLabel(title, "headingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10)
    });

    if (text != null && text != "") {
      layout.addChildren(new PrivoDorControl[]{
        new PrivoDorLabel(text, "multilinelabel").setWordWrap(true).setHeightFromContent(),
        new PrivoDorSpacer(0, 10),
        new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
        new PrivoDorSpacer(0, 10)
      });
    }

    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLayout().addChildren(new PrivoDorControl[]{
        new PrivoDorButton(yes_label).setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(yes_func, data),
        new PrivoDorButton(no_label).setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(no_func, data)
      }).setDirection(UILayoutDirection.Horiz)
    });

    DialogManager.SetActiveDialog("GenericConfirmationDialog", layout, 400, Instance.dialogSkin, true);
  }

  /// <summary>
  /// Convenience overloads that pass null data.
  /// </summary>
  public static void ShowConfirmationDialog(string title, string text, string yes_label, Action<ChapterOptions> yes_func, string no_label, Action no_func) {
    ShowConfirmationDialog(title, text, yes_label, yes_func, no_label, no_func, null);
  }
  public static void ShowConfirmationDialog(string title, string text, string yes_label, Action yes_func, string no_label, Action no_func) {
    ShowConfirmationDialog(title, text, yes_label, yes_func, no_label, no_func, null);
  }

  /// <summary>
  /// Shows a 450-wide dialog with a heading, the message between rules, and a single Ok button.
  /// </summary>
  public static void ShowErrorDialog(string title, string message, bool okButton, Action next) {

    PrivoDorLayout layout = new PrivoDorLayout("ErrorDialog");
    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLabel(title, "headingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10),
      new PrivoDorLabel(message, "subHeadingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10),
    });

    layout.addChild(
      new PrivoDorLayout().addChild(
        new PrivoDorButton("Ok").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
          // Hiding before calling next means a dialog that next opens is not the one being hidden.
          DialogManager.HideActiveDialog();
          if (next != null) 
            next();
        })
      ).setDirection(UILayoutDirection.Horiz)
    );

    DialogManager.SetActiveDialog("ErrorDialog", layout, 450, Instance.dialogSkin, true);
  }

  public static void ShowErrorDialog(string title, string message, bool okButton) {
    ShowErrorDialog(title, message, okButton, null);
  }

  public static void ShowErrorDialog(string title, string message, Action next) {
    ShowErrorDialog(title, message, true, next);
  }
  public static void ShowErrorDialog(string title, string message) {
    ShowErrorDialog(title, message, true, null);
  }

  /// <summary>
  /// Builds the teaser layout for one soundset and mode (info or purchase) and caches it under a
  /// key made from the slug and the mode. Later calls fetch the cached layout and only draw it, so
  /// values read while building, such as the demo button's label, reflect the state at build time
  /// for as long as the cache returns that layout.
  /// </summary>
  public virtual void DrawPurchaseTeaser(ChapterOptions co, Rect rect) {

    int _i;

    // The key separates the info and purchase variants of the same slug, so switching modes builds
    // a second layout.
    PrivoDorLayout purchaseLayout = LayoutManager.getCachedLayout("teaser:" + co.Slug + ":" + (showSoundsetInfo ? "info" : "purchase"), 1.0f);
    if (purchaseLayout != null) {
      DrawInfoPanel(rect, purchaseLayout, 500);
      return;
    }

    purchaseLayout = new PrivoDorLayout("SoundsetTeaser");

    // Buttons
    PrivoDorLayout buttonLayout = (new PrivoDorLayout()).setDirection(UILayoutDirection.Horiz);

    // Main content
    PrivoDorLayout contentLayout = (new PrivoDorLayout("SoundsetTeaserItems")).setAllowScroll(true);
    PrivoDorLayout teaserLayout = (new PrivoDorLayout()).setDirection(UILayoutDirection.Horiz);
    PrivoDorLayout moodFeatureList = new PrivoDorLayout();
    PrivoDorLayout elementFeatureList = new PrivoDorLayout();
    PrivoDorLayout previewList = new PrivoDorLayout();

    purchaseLayout.addChildren(new PrivoDorControl[] {
      new PrivoDorLabel(co.Title, "headingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 20),
      buttonLayout.setAlignment(UIControlAlignment.Bottom),
      new PrivoDorSpacer(0,5).setAlignment(UIControlAlignment.Bottom),
      contentLayout
    });

    // Button choice, in priority: Ok in info mode clears showSoundsetInfo; purchasable soundsets
    // get a store link; logged-out users get a login button and a note. Otherwise the row stays
    // empty.
    if (showSoundsetInfo) {

      buttonLayout.addChild(new PrivoDorButton("Ok").setWidthFromContent().setHeightFromContent().setWordWrap
        (true).setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
        showSoundsetInfo = false;
      }));

    } else if (co.canPurchase()) {

      // Visit store
      buttonLayout.addChild(new PrivoDorButton("Visit the store").setWidthFromContent().setHeightFromContent().setWordWrap
        (true).setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
        // Mixpanel
        string eventName = "Purchase Link Clicked";
        // Sends an analytics event with the chapter title, opens the store page, then tells the
        // app to expect a changed chapter list.
        Hashtable properties = new Hashtable();
        properties.Add("Chapter", co.Title);
        Mixpanel.SendEvent(eventName, properties);

        Application.OpenURL(co.GetViewURL());
        Fentetec.ExpectChapterListUpdate();
      }));

    } else if (!Auth.isLoggedIn()) {

      // Login
      buttonLayout.addChild(new PrivoDorButton("Login").setWidthFromContent().setHeightFromContent().setWordWrap
        (true).setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
        Auth.DrawLogin();
      }));

      buttonLayout.addChild(new PrivoDorLabel("You must be logged in to access this SoundSet", "subHeadingText").setWordWrap(true).setHeightFromContent());
    }

    // Hero image
    Texture t = co.GetTeaserImage();
    if (t) {
      // With a narrow area (under 500) or no description, the image stacks above the text at 95%
      // width. Otherwise it sits beside the description at half width.
      if (rect.width < 500f || co.Description == "") {
        teaserLayout.addChildren(new PrivoDorControl[] {
          new PrivoDorTexture((Texture2D)t, ScaleMode.ScaleAndCrop).setWidthByPercent(0.95f).setHeight(150f),
          new PrivoDorSpacer(20, 20)
        });
        teaserLayout.setDirection(UILayoutDirection.Vert);
      } else {
        teaserLayout.addChildren(new PrivoDorControl[] {
          new PrivoDorTexture((Texture2D)t).setWidthByPercent(0.5f).setHeight(150f),
          new PrivoDorSpacer(20, 0)
        });
      }

    }

    if (co.Description != "") {
      teaserLayout.addChild(new PrivoDorLabel(co.Description, "multilinelabel").setHeightFromContent().setWordWrap
      (true));
    }

    contentLayout.addChildren(new PrivoDorControl[] {
      new PrivoDorLabel("Overview").setHeightFromContent(),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 20),
      teaserLayout,
      new PrivoDorSpacer(0, 20)
    });

    // Info mode shows credits, and only when the chapter is loaded. Purchase mode shows the
    // preview and feature sections instead.
    if (showSoundsetInfo) {
      if (co != null && co.chapter != null) {
        contentLayout.addChildren(new PrivoDorControl[] {
          new PrivoDorLabel("Credits").setHeightFromContent(),
          new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
          new PrivoDorSpacer(0, 20),
          new PrivoDorLabel(co.chapter.Credits, "multilinelabel").setWordWrap(true).setHeightFromContent(),
          new PrivoDorSpacer(0, 50)
        });
      }
    } else {

      bool hasTeaserVideo = (co.TeaserVideo != "");

      if (hasTeaserVideo) {
        previewList.addChildren(new PrivoDorControl[] {
          new PrivoDorButton("Watch video on Youtube").setWidthFromContent().setHeightFromContent().setWordWrap
          (true).setOnClick(delegate() {
            Application.OpenURL(co.TeaserVideo);
          }),
          new PrivoDorSpacer(0, 10)
        });
      }

      string demoURL = co.GetPreviewURL();

      // The label and action depend on whether the preview is playing when the layout is built.
      if (demoURL != "") {
        previewList.addChildren(new PrivoDorControl[] {
          new PrivoDorButton(Fentetec.conductor.chapterPreview.isPlaying ? "Stop demo" : "Listen to demo").setWidthFromContent().setHeightFromContent().setWordWrap
          (true).setOnClick(delegate() {
            if (Fentetec.conductor.chapterPreview.isPlaying) {
              Debug.Log("Stop Demo clicked");
              Fentetec.conductor.chapterPreview.Stop();
            } else {
              Debug.Log("Play Demo clicked");
              Fentetec.conductor.chapterPreview.Play(demoURL);
            }
          }),
          new PrivoDorSpacer(0, 10)
        });
      }

      // If neither a video nor a demo URL exists, a fallback message stands in so the Preview
      // section is never empty.
      if (previewList.getChildren().Count == 0) {
        previewList.addChildren(new PrivoDorControl[] {
          new PrivoDorLabel("There is no preview available for this SoundSet.", "multilinelabel").setHeightFromContent(),
          new PrivoDorSpacer(0, 10)
        });
      }

      contentLayout.addChildren(new PrivoDorControl[] {
        new PrivoDorLabel("Preview").setHeightFromContent(),
        new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
        new PrivoDorSpacer(0, 20),
        previewList,
        new PrivoDorSpacer(0, 20)
      });

      if (co.Moods.Length > 0) {
       
        moodFeatureList.addChildren(new PrivoDorControl[] {
          new PrivoDorLabel("Moods", "subHeadingText").setHeightFromContent(),
          new PrivoDorSpacer(0, 10)
        });

        for (_i = 0; _i < co.Moods.Length; ++_i) {
            moodFeatureList.addChild(new PrivoDorLabel(co.Moods[_i], "multilinelabel").setHeightFromContent().setWordWrap(true));
        }
      }

      if (co.Elements.Length > 0) {
       
        elementFeatureList.addChildren(new PrivoDorControl[] {
          new PrivoDorLabel("Elements", "subHeadingText").setHeightFromContent(),
          new PrivoDorSpacer(0, 10)
        });

        for (_i = 0; _i < co.Elements.Length; ++_i) {
            elementFeatureList.addChild(new PrivoDorLabel(co.Elements[_i], "multilinelabel").setHeightFromContent().setWordWrap(true));
        }
      }

      // Each count includes the list's heading and spacer, so a nonzero count means that list has
      // content.
      int numMoods = moodFeatureList.getChildren().Count;
      int numElements = elementFeatureList.getChildren().Count;
      
      if (numMoods > 0 || numElements > 0) {
        contentLayout.addChildren(new PrivoDorControl[] {
          new PrivoDorLabel("Features").setHeightFromContent(),
          new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
          new PrivoDorSpacer(0, 20)
        });

        if (numMoods > 0) {
          contentLayout.addChild(moodFeatureList); 
        }

        if (numElements > 0) {
          contentLayout.addChild(elementFeatureList); 
        }

        contentLayout.addChild(new PrivoDorSpacer(0, 40));
      }
    }

    purchaseLayout.setRectCacheMaxDuration(0f, true);
    LayoutManager.cacheLayout("teaser:" + co.Slug + ":" + (showSoundsetInfo ? "info" : "purchase"), purchaseLayout);

    DrawInfoPanel(rect, purchaseLayout, 500);
  }

  /// <summary>
  /// Chooses what to show when the soundset cannot be played: the teaser in info mode, download
  /// progress, an install offer, a purchase teaser, a login teaser or a device-blessing prompt,
  /// tested in that order. If none match, or the soundset can already play, nothing is drawn.
  /// </summary>
  public virtual void DrawInfoMessages(Rect rect) {
    ChapterOptions co = ChapterManager.GetCurrentSoundset();

    if (co == null) {
      return;
    }

    List<PrivoDorControl> buttons = new List<PrivoDorControl>();

    if (showSoundsetInfo) {
      DrawPurchaseTeaser(co, rect);
    } else if (!co.canPlay()) {
      if (co.IsDownloading()) {

        string statusText = "";

        // A progress of 101 shows Installing with no cancel button. A negative value shows Queued,
        // and other values show a percentage; both of those get a cancel button.
        int progress = co.DownloadProgress();

        if (progress == 101) {
          statusText += "Installing...";
        } else {
          buttons.Add(new PrivoDorButton("Cancel download").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Center).setWordWrap(true).setOnClick(delegate() {
              co.CancelDownload();
            }));
          if (progress < 0) {
            statusText += "Queued for download";
          } else {
            statusText += progress + "% complete";
            float completeBitrate = co.GetDownloadAvgBitrate();
            int ETA = co.GetDownloadETA();
            // The ETA is in seconds and rounded per unit: 7200 gives 2 hours, 3000 gives 50
            // minutes, exactly 3600 falls to the minutes branch as 60 minutes, and 45 gives 45
            // seconds.
            if (ETA > 0) {
              statusText += "\n\n(" + completeBitrate + "kB/s, ";

              if (ETA > 60*60) {
                statusText += Mathf.RoundToInt(ETA/(60f*60f)) + " hours";
              } else if (ETA > 60) {
                statusText += Mathf.RoundToInt(ETA/60f) + " minutes";
              } else {
                statusText += ETA + " seconds";
              }

              statusText += " remaining)";
            }
          }
        }
        DrawInfoPanel(rect, "Downloading " + co.Title, statusText, buttons.ToArray());

      } else if (co.canDownload() && !co.IsDownloading()) {

        string title = "Thanks for purchasing " + co.Title + ".";
        string description = "Your purchase is ready to download and install.";

        buttons.Add(new PrivoDorButton("Install this SoundSet (" + co.getFormattedDownloadSize() + ")").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Center).setWordWrap(true).setOnClick(delegate() {
          co.CommenceDownload();
        }));

        // For free soundsets the thank-you text is replaced; the install button stays the same.
        if (co.IsFree) {
          title = "Download " + co.Title + " for free!";
          description = "This SoundSet is ready to download and install.";
        }

        DrawInfoPanel(rect, title, description, buttons.ToArray());
      } else if (co.canPurchase()) {

        DrawPurchaseTeaser(co, rect);

      } else if (!ChapterManager.isRefreshing && !Auth.isLoggedIn()) {

        DrawPurchaseTeaser(co, rect);

      } else if (!ChapterManager.isRefreshing && !Auth.getBlessed() && Auth.isLoggedIn()) {

        // Shown only when the chapter list is not refreshing and a logged-in user's device is not
        // blessed.
        string title = "Device not blessed";
        string description = "Your purchased SoundSets can only be used on three 'blessed' devices at once. You need to unbless another device before you can use your SoundSets on this device.";

        buttons.Add(new PrivoDorButton("Bless this device").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Center).setWordWrap(true).setOnClick(delegate() {

					// Mixpanel
					Mixpanel.SendEvent("Bless Device Link Clicked");

          Fentetec.OpenURL(Auth.BlessURL());
			    Fentetec.ExpectChapterListUpdate();
			  }));

        DrawInfoPanel(rect, title, description, buttons.ToArray());
      }

    }
  }

  /// <summary>
  /// Builds the title, label and button row, inserting 20-unit spacers only between sections that
  /// are present, then draws the panel at most 500 wide. A null or empty title or label is left
  /// out.
  /// </summary>
  public static void DrawInfoPanel(Rect rect, string windowTitle, string label, PrivoDorControl[] buttons) {
    PrivoDorLayout infoPanelLayout = new PrivoDorLayout("InfoPanel");

    if (!string.IsNullOrEmpty(windowTitle)) {
      infoPanelLayout.addChild(new PrivoDorLabel(windowTitle, "headingText").setWordWrap(true).setHeightFromContent());
    }

    if (!string.IsNullOrEmpty(label)) {
      if (infoPanelLayout.getChildren().Count > 0) {
        infoPanelLayout.addChild(new PrivoDorSpacer(0, 20));
      }
      infoPanelLayout.addChild(new PrivoDorLabel(label, "centeredText").setWordWrap(true).setHeightFromContent());
    }

    if (buttons != null && buttons.Length > 0) {
      if (infoPanelLayout.getChildren().Count > 0) {
        infoPanelLayout.addChild(new PrivoDorSpacer(0, 20));
      }
      infoPanelLayout.addChild(new PrivoDorLayout().addChildren(buttons));
    }
     
    DrawInfoPanel(rect, infoPanelLayout, 500);
  }

  /// <summary>
  /// Measures the layout at the narrower of maxWidth and the rect width, less padding, then sizes
  /// the window to content plus padding, capped at the rect. It centres the window and renders the
  /// layout inside the padding. A maxWidth of 0 means the rect width.
  /// </summary>
  public static void DrawInfoPanel(Rect rect, PrivoDorControl layout, int maxWidth) {

    pushSkin(Instance.dialogSkin);

    GUIStyle style = GUI.skin.GetStyle("infoWindow");

    if (maxWidth == 0) {
      maxWidth = (int)rect.width;
    }

    // For example, in an 800x600 rect with maxWidth 500 and 20 padding per side, the layout is
    // measured at 460 wide. If it reports 460x400, the window is 500x440 at (150,80).
    Rect forecast = LayoutManager.getSize(layout, new Rect(0, 0, Mathf.Min(maxWidth - style.padding.horizontal, rect.width - style.padding.horizontal), 0));

    float height = Mathf.Min(forecast.height + style.padding.vertical, rect.height);
    float width = Mathf.Min(forecast.width + style.padding.horizontal, rect.width);

    Rect windowRect = new Rect(
      rect.xMin + rect.width / 2 - width / 2, 
      rect.yMin + rect.height / 2 - height / 2, 
      width, height
    );

    // When the window fills the whole rect, the full-window style is used instead of the normal
    // box style.
    if (width == rect.width && height == rect.height) {
      GUI.Box(windowRect, "", "infoWindowFull");
    } else {
      GUI.Box(windowRect, "", "infoWindow");
    }

    // The content area is the window minus padding, with negative sizes clamped to 0 when the rect
    // is smaller than the padding.
    Rect contentRect = new Rect(
      windowRect.x + style.padding.left, 
      windowRect.y + style.padding.top, 
      width - style.padding.horizontal >= 0f ? width - style.padding.horizontal : 0f,
      height - style.padding.vertical >= 0f ? height - style.padding.vertical : 0f
    );

    LayoutManager.render(layout, contentRect);
    popSkin();
  }

  public static void DrawInfoPanel(Rect rect, PrivoDorControl layout) {
    DrawInfoPanel(rect, layout, 0);
  }

  public static void DrawInfoPanel(PrivoDorControl layout, int maxWidth) {
    DrawInfoPanel(new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight()), layout, maxWidth);
  }

  public static void DrawInfoPanel(PrivoDorControl layout) {
    DrawInfoPanel(new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight()), layout, 0);
  }

  /// <summary>
  /// Draws the message in the top-right corner of the scaled screen, at most 200 wide and capped at
  /// the screen height. There is no padding, and a debug outline surrounds the content.
  /// </summary>
  public static void DrawDebugPanel(string msg) {

    pushSkin(Instance.dialogSkin);

    int maxWidth = 200;
    int hPad = 0;

    PrivoDorLayout debugPanelLayout = new PrivoDorLayout("DebugPanel");
    debugPanelLayout.addChild(new PrivoDorLabel(msg, "debugMessageText").setHeightFromContent().setWordWrap(true));

    Rect forecast = LayoutManager.getSize(debugPanelLayout, new Rect(0, 0, maxWidth - hPad * 2, 0));

    float height = Mathf.Min(forecast.height + hPad * 2, GUIScaler.ScreenHeight());
    float width = Mathf.Min(forecast.width + hPad * 2, maxWidth);

    Rect windowRect = new Rect(
      GUIScaler.ScreenWidth() - width, 
      0, 
      width, height
    );

    Rect contentRect = new Rect(
      windowRect.x + hPad, 
      windowRect.y + hPad, 
      width - hPad * 2 >= 0f ? width - hPad * 2 : 0f,
      height - hPad * 2 >= 0f ? height - hPad * 2 : 0f
    );

    LayoutManager.drawDebugRect(contentRect);
    LayoutManager.render(debugPanelLayout, contentRect);

    popSkin();
  }

  public static void DrawDebugPanel(string[] messages) {
    // Joins the lines with newlines into one wrapped label.
    DrawDebugPanel(string.Join("\n", messages));
  }

  /// <summary>
  /// Shows the running and new version numbers in a scrollable 450-wide dialog. Both buttons hide
  /// it and then call next; only the first opens the download page under the root URL before that.
  /// </summary>
  public static void ShowNewVersionDialog(string v, Action next) {

    PrivoDorLayout layout = new PrivoDorLayout("NewVersion");

    layout.addChildren(new PrivoDorControl[]{
      new PrivoDorLabel("A new version of Fentetec is available!", "headingText").setWordWrap(true).setHeightFromContent(),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10),
      new PrivoDorLabel("Your version: " + Fentetec.PLAYER_VERSION + "\nNew version: " + v),
      new PrivoDorLabel("Do you wish to update now?"),
      new PrivoDorSpacer(0, 10),
      new PrivoDorTexture(horizontalRuleTexture).setHeight(1f),
      new PrivoDorSpacer(0, 10),
    }).setAllowScroll(true);

    layout.addChild(
      new PrivoDorLayout().addChildren(new PrivoDorControl[] {
        new PrivoDorButton("Take me there!").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
          Fentetec.OpenURL(Fentetec.URL_ROOT + "download/");
          DialogManager.HideActiveDialog();
          if (next != null) 
            next();
        }),
         new PrivoDorButton("Not now...").setWidthFromContent().setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(delegate() {
           DialogManager.HideActiveDialog();
           if (next != null) 
             next();
         })
      }).setDirection(UILayoutDirection.Horiz)
    );

    DialogManager.SetActiveDialog("NewVersionDialog", layout, 450, Instance.dialogSkin, true);
  }

}
