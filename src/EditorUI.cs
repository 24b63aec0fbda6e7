/*
 * Attached to a scene object, it draws the editor backdrop each frame when drawUi is on. The
 * backdrop includes a background texture, a log-banded audio spectrum, a rotating spinner, status,
 * version and device text, and debug counters. Start sets a first-run window size, builds a 1x1
 * tint texture and sizes the band array to match the spectrum loop in OnGUI. Update advances the
 * spinner angle and toggles drawUi on the "d" key. SetStatus writes the static status line shown
 * at the top.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

[System.Serializable]
public class EditorUI : MonoBehaviour
{
    public static EditorUI Instance = null;

    public GUISkin mainSkin;
    public Texture2D bgTexture;

    public bool showSpectrum = true;
    public Color spectrumBarColor = new Color(255, 255, 255, 0.5f);
    private static string status = "";
    private Texture2D spectrumBarTexture;
    public AudioListener listener;
    private float[] freqData = new float[8192];
    private float[] band;

    public static bool showSpinner = false;
    public int spinnerLines = 15;
    public float spinnerSpeed = 0.8f;
    public float spinnerTrail = 0.8f;
    public int spinnerDirection = 1;
    public int spinnerLength = 30;
    public int spinnerWidth = 4;
    public int spinnerRadius = 35;
    private float spinnerAngle;

    public bool drawUi;

    public virtual void Awake()
    {
        // Later components reach this through the static Instance once Awake has run.
        Instance = this;
    }

    // Use this for initialization
    public virtual void Start()
    {
        GUIScaler.Initialize();

        // force initial screen resolution if this is the 1st run
        if (!PlayerPrefs.HasKey("LastRunTime"))
        {
            // high_dpi_scale is cast to int before multiplying, so a scale of 1.5 gives 375x667
            // and a scale of 2 gives 750x1334.
            int newWidth = 375 * (int)GUIScaler.high_dpi_scale;
            int newHeight = 667 * (int)GUIScaler.high_dpi_scale;

            Screen.SetResolution(newWidth, newHeight, false);

            Debug.Log("Set resolution: width=" + newWidth + "; height=" + newHeight);
        }

        // generate the spectrum texture
        spectrumBarTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        // The single pixel is tinted with spectrumBarColor and stretched for every spectrum bar
        // and spinner line.
        spectrumBarTexture.SetPixel(0, 0, spectrumBarColor);
        spectrumBarTexture.Apply();

        // init audio spectrum visualization
        int log2NFreqs = freqData.Length;
        // Counts halvings of 8192 until it reaches 0: 13 halvings leave 1, so currentBands is 13
        // and band gets 14 entries, one more than the highest band index OnGUI reaches.
        int currentBands = 0;
        for (int i = 0; i != freqData.Length; i++) {
            log2NFreqs = log2NFreqs / 2;
            if (log2NFreqs == 0) {
                break;
            }

            currentBands++;
        }

        band = new float[(currentBands+1)];

        for (int i = 0; i != band.Length; i++) {
            band[i] = 0;
        }

	}

    public virtual void drawSpinner(Rect rect)
    {

        int i = 0;
        System.Action<object, object> drawLine = (angle, alpha) => {
            // RotateAroundPivot changes GUI.matrix, so the matrix is saved and restored to keep
            // the rotation off later drawing. Alpha is restored the same way.
            Matrix4x4 tmp = GUI.matrix;

            float alpha_restore = GUI.color.a;
            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, (float)alpha);

            Vector2 pivot = new Vector2(Screen.width / 2, Screen.height / 2);
            GUIUtility.RotateAroundPivot((float)angle, pivot);
            GUI.DrawTexture(new Rect(Screen.width / 2 - spinnerWidth / 2, Screen.height / 2 - spinnerRadius - spinnerLength, spinnerWidth, spinnerLength), spectrumBarTexture);

            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, alpha_restore);

            GUI.matrix = tmp;
        };

        float angle_step = 360.0f / (float)spinnerLines;
        float alpha_step = 1.0f / (float)spinnerLines;

        float angle = 0;
        // The starting alpha falls from 1 to 0 as spinnerAngle goes around. Each line adds
        // 1/spinnerLines and wraps above 1, so the bright line moves around the circle.
        float alpha = Mathf.Lerp(1.0f, 0.0f, spinnerAngle / 360.0f);
        for (; i < spinnerLines; i++)
        {
            // Maps alpha through the trail: with trail 0.8, alpha 0.6 gives (0.6-0.2)/0.8 = 0.5,
            // and alpha below 0.2 gives 0.
            drawLine(angle, Mathf.Clamp((alpha - (1.0f-spinnerTrail)) / spinnerTrail, 0, 1.0f));
            angle += angle_step * spinnerDirection;
            alpha += alpha_step;
            if (alpha > 1)
                alpha --;
        }
    }

    public virtual void Update()
    {
        if (Input.GetKeyDown("d"))
        {
            drawUi = !drawUi;
        }

        // The angle keeps fractional degrees, so it turns at low speed or high frame rate too.
        spinnerAngle = spinnerAngle + 360.0f*spinnerSpeed*Time.deltaTime;
        if (spinnerAngle > 360)
            spinnerAngle -= 360;
    }

    public virtual void OnGUI()
    {

        if (!drawUi) return;

        GUI.skin = mainSkin;

        // background & audio spectrum draw
        if (Event.current.type.Equals(EventType.Repaint)) {
            float bgalpha = 1.0f;
            if (showSpinner) {
                bgalpha = 0.5f;
            }

            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, bgalpha);
            if (bgTexture != null) {
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), bgTexture, ScaleMode.ScaleAndCrop, false);
            }

            if (showSpectrum) {

                // Get spectrum values for the left channel
                AudioListener.GetSpectrumData(freqData, 0, FFTWindow.Rectangular);

                // Get the bands
                int currentBand = 0;
                int log2NFreqs = 2;

                // Render spectrum
                float maxBarWidth = Screen.width / band.Length;
                float barWidth = maxBarWidth * 0.5f;
                for (int i = 0; i != freqData.Length; i++) {

                    float currentFreq = freqData[i];
                    float prevFreq = band[currentBand];
                    band[currentBand] = currentFreq > prevFreq ? currentFreq : prevFreq;

                    // A new band starts when i reaches 2^k-2: at 0, 2, 6, 14 and so on up to 8190.
                    // That is 13 starts, so currentBand reaches 13, the last index of band.
                    if (i > (log2NFreqs - 3)) {
                        currentBand++;
                        log2NFreqs = log2NFreqs * 2;

                        // Rectify and clip the frequency value
                        float rectIFreq = Mathf.Log10(1.0f + band[currentBand] * 2000) * 60;
                        band[currentBand] = 0;

                        GUI.DrawTexture(new Rect(currentBand * maxBarWidth + maxBarWidth * 0.25f, Screen.height - rectIFreq, barWidth, rectIFreq), spectrumBarTexture);
                    }
                }
            }
        }

        if (showSpinner) {
            drawSpinner(new Rect(0, 0, Screen.width, Screen.height));
        }

        // status bar
        Rect msgRect = new Rect(3, 0, Screen.width - 6, 0);
        // The status line sits at the top. Version and device name are drawn 25 and 50 pixels from
        // the bottom.
        drawShadowedMessage(EditorUI.status, msgRect);

        // version
        msgRect.y = msgRect.y + 25;
        Rect versionRect = new Rect(3, Screen.height - 25, Screen.width - 6, 0);
        drawShadowedMessage("v" + Fentetec.EDITOR_VERSION, versionRect);

        // device name
        msgRect.y = msgRect.y + 25;
        Rect deviceNameRect = new Rect(3, Screen.height - 50, Screen.width - 6, 0);
        drawShadowedMessage("Device Name: " + Fentetec.DEVICE_NAME, deviceNameRect);

        if (Fentetec.DEBUG) {
            // used for diagnostic
            Rect debuginfoRect = new Rect(3, Screen.height - 175, Screen.width - 6, 0);
            int preloadCount = ChapterManager.GetPreloadedSampleCount();
            drawShadowedMessage("preloaded: " + preloadCount, debuginfoRect);
            debuginfoRect.y = debuginfoRect.y + 25;
            float sampleMemoryUsage = ChapterManager.GetSampleMemoryUsage() / 1024 / 1024;
            drawShadowedMessage("sample mem: " + sampleMemoryUsage + "MB", debuginfoRect);
            debuginfoRect.y = debuginfoRect.y + 25;
            drawShadowedMessage("WWW Active: " + FentetecUtils.wwwConcurrencyCount, debuginfoRect);
            debuginfoRect.y = debuginfoRect.y + 25;
            drawShadowedMessage("Local Queued: " + FentetecUtils.wwwLocalRequestQueue.Count, debuginfoRect);
            debuginfoRect.y = debuginfoRect.y + 25;
            drawShadowedMessage("Remote Queued: " + FentetecUtils.wwwRemoteRequestQueue.Count, debuginfoRect);
        }
    }

    public virtual void drawShadowedMessage(string msg, Rect rect)
    {

        // The shadow style is drawn first so the text style paints over it.
        GUI.Label(rect, msg, "infoTextShadow");
        GUI.Label(rect, msg, "infoText");
    }

    public static void SetStatus(string s)
    {
        status = s;
    }
}
