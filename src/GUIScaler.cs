using UnityEngine;

/// <summary>
/// Scales the immediate-mode GUI for the display's density and the interface size setting. One
/// GUI unit is scale screen pixels: Begin() sets GUI.matrix to that for an OnGUI, and
/// ScreenWidth()/ScreenHeight() give the screen in GUI units, so a larger scale leaves less room.
/// </summary>
public static class GUIScaler
{
    /// <summary>
    /// Screen pixels per GUI unit, high_dpi_scale included.
    /// </summary>
    public static float scale = 1.0f;
    /// <summary>
    /// The display's density against a standard 96 dpi screen; 1 unless the display is high-DPI.
    /// </summary>
    public static float high_dpi_scale = 1.0f;

    private const float kStandardDpi = 96.0f;
    /// <summary>
    /// From 1.5 times the standard density (144 dpi) a display counts as high-DPI. An unknown
    /// density (0) stays at 1.
    /// </summary>
    private const float kHighDpiFactor = 1.5f;

    private static Matrix4x4 savedMatrix = Matrix4x4.identity;

    /// <summary>
    /// Scales for the display's density only.
    /// </summary>
    public static void Initialize() {
        Initialize(1.0f, 0);
    }

    /// <param name="zoom">The interface size as a factor, 1 for 100%</param>
    /// <param name="minHeight">The least screen height, in GUI units, that the interface keeps: a
    /// zoom that would leave less is lowered until this height fits. 0 for no limit.</param>
    public static void Initialize(float zoom, float minHeight) {
        float dpi = Screen.dpi;
        if (dpi >= kStandardDpi * kHighDpiFactor) {
            high_dpi_scale = dpi / kStandardDpi;
        } else {
            high_dpi_scale = 1.0f;
        }

        scale = zoom * high_dpi_scale;
        // Example: a 768-pixel-high screen at 200% would show 384 units, so the scale drops to
        // 768 / 440, about 1.75.
        if (minHeight > 0 && Screen.height / scale < minHeight) {
            scale = Screen.height / minHeight;
        }
    }

    /// <summary>
    /// Call at the start of an OnGUI, and End() at its end.
    /// </summary>
    public static void Begin() {
        savedMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1.0f));
    }

    public static void End() {
        GUI.matrix = savedMatrix;
    }

    public static float ScreenWidth() {
        return Screen.width / scale;
    }

    public static float ScreenHeight() {
        return Screen.height / scale;
    }
}
