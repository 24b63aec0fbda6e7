/*
 * Holds one dialog at a time in static fields. Callers register it with SetActiveDialog, giving a
 * fixed control or a callback that rebuilds the control. On each non-Repaint event OnGUI measures
 * the control, centres a window sized to it within the screen and opens it as a modal or normal
 * window. DoDialogWindow then renders the control inside the window's padded content rect.
 * HideActiveDialog and GetActiveDialog work through the showDialog flag.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using UnityEngine;

[Serializable]
public class DialogManager
{
    public static bool showDialog = false;
    protected static string dialogName;
    protected static Rect dialogRect;
    protected static Hashtable dialogDef;
    protected static PrivoDorControl parentControl;
    protected static Func<PrivoDorControl> dialogCallback;
    protected static float dialogWidth;
    protected static Rect dialogWinContentRect;
    protected static GUISkin dialogSkinOverride;
    protected static bool dialogIsModal;

    /// <summary>
    /// Window callback. It renders parentControl into dialogWinContentRect, passing the window's
    /// top-left corner to the layout.
    /// </summary>
    protected static void DoDialogWindow(int id)
    {
        if (parentControl != null)
        {
            LayoutManager.renderDialog(parentControl, dialogWinContentRect, dialogRect.min);
        }
    }

    public static void OnGUI(Rect rect)
    {
        // Sizing and window calls run only for non-Repaint events, and only while a dialog is
        // shown.
        if ((Event.current.type != EventType.Repaint) && showDialog)
        {
            if (dialogSkinOverride)
            {
                PrivoDor.pushSkin(dialogSkinOverride);
            }

            // Optionally re-render the dialog's content via callback
            if (dialogCallback != null)
            {
                // With a callback, the control is rebuilt on every pass, so a callback dialog
                // shows current state.
                parentControl = dialogCallback();
            }

            GUIStyle infoWindowStyle = GUI.skin.GetStyle("infoWindow");
            var bounds = new Rect(0, 0, GUIScaler.ScreenWidth(), GUIScaler.ScreenHeight());

            // Measured with zero height and a width capped by both the dialog width and the
            // screen, each minus padding. For example, width 400, padding 20 and a 320-wide screen
            // give a 300 limit.
            var contentRect = LayoutManager.getSize(parentControl, new Rect(0, 0,
                Mathf.Min(dialogWidth - infoWindowStyle.padding.horizontal, bounds.width - infoWindowStyle.padding.horizontal),
                0));

            float height = Mathf.Min(contentRect.height + infoWindowStyle.padding.vertical, bounds.height);
            float width = Mathf.Min(contentRect.width + infoWindowStyle.padding.horizontal, bounds.width);
            // Window size is content plus padding, capped to the screen, and centred. Content 300
            // tall with 20 vertical padding on a 600-tall screen gives 320 high at y 140.
            dialogRect = new Rect(bounds.width / 2 - width / 2, bounds.height / 2 - height / 2, width, height);

            // shrink the width/height by padding width/height for content rect
            float newWidth = width;
            float newHeight = height;
            // Inset by the padding and never negative.
            dialogWinContentRect = new Rect(
                infoWindowStyle.padding.left,
                infoWindowStyle.padding.top,
                newWidth - infoWindowStyle.padding.horizontal >= 0 ? newWidth - infoWindowStyle.padding.horizontal : 0,
                newHeight - infoWindowStyle.padding.vertical >= 0 ? newHeight - infoWindowStyle.padding.vertical : 0
            );

            if (dialogIsModal)
            {
                // Modal and normal windows use different ids, 2 and 1.
                GUI.ModalWindow(2, dialogRect, DoDialogWindow, "");
            }
            else
            {
                GUI.Window(1, dialogRect, DoDialogWindow, "");
            }

            if (dialogSkinOverride)
            {
                PrivoDor.popSkin();
            }
        }
    }

    public static void SetActiveDialog(string name, PrivoDorControl c, int maxWidth, GUISkin skin, bool modal)
    {
        SetActiveDialog(name, c, null, maxWidth, skin, modal);
    }

    public static void SetActiveDialog(string name, Func<PrivoDorControl> callback, int maxWidth, GUISkin skin, bool modal)
    {
        SetActiveDialog(name, null, callback, maxWidth, skin, modal);
    }

    public static void SetActiveDialog(string name, PrivoDorControl c, Func<PrivoDorControl> callback, int maxWidth, GUISkin skin, bool modal)
    {
        // Default focus is reapplied only for a new dialog name or a hidden dialog, so calling
        // this each frame with the same dialog keeps the current focus.
        if ((name != dialogName) ||
            !showDialog)
        {
            LayoutManager.applyDefaultFocus = true;
        }

        dialogName = name;
        parentControl = c;
        dialogCallback = callback;
        dialogWidth = maxWidth;
        dialogSkinOverride = skin;
        dialogIsModal = modal;
        showDialog = true;
    }

    public static void HideActiveDialog()
    {
        showDialog = false;
    }

    public static string GetActiveDialog()
    {
        // Returns "" when hidden; callers compare against "" to test for an open dialog.
        return showDialog ? dialogName : "";
    }

    public static void RefreshDialog()
    {
        // Clears dialogDef only when a callback dialog is registered.
        if (dialogCallback != null)
        {
            dialogDef = null;
        }
    }
}
