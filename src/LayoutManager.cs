/*
 * Drives rendering of control trees through a static entry point and holds the shared state
 * widgets consult during a render: the window offset, the dialog flag, the render step counter,
 * the active scroll tracker and a single drag-item slot. render resets that per-pass state,
 * delegates to the control, and then saves form state unless the control is cached. A string-keyed
 * cache, aged by Time.fixedTime, lets callers reuse a built layout briefly. A cached layout's form
 * state is saved when the layout expires rather than after each render.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class LayoutCacheEntry {
    /// <summary>
    /// Time.fixedTime when the entry was stored or last refreshed; getCachedLayout measures the
    /// entry's age from it.
    /// </summary>
    public float cacheTime;
    public PrivoDorLayout layout;

    public LayoutCacheEntry(PrivoDorLayout layout, float cacheTime) {
        this.layout = layout;
        this.cacheTime = cacheTime;
    }
}

[System.Serializable]
public class LayoutManager {
    /// <summary>
    /// One global drag slot: setDragItem replaces any previous item and clears the dragged flag,
    /// and releaseDragItem empties both.
    /// </summary>
    protected static string currDragItemId;
    protected static bool currDragItemDragged;
    protected static ScrollTracker currScrollTracker;
    public static Vector2 currWindowOffset = new Vector2(0, 0);
    public static bool applyDefaultFocus = false;
    public static int renderStepCurrent = 0;
    public static bool isDialog = false;
    public static Dictionary<string, LayoutCacheEntry> layoutCache = new Dictionary<string, LayoutCacheEntry>();

    public static Rect render(PrivoDorControl ctrl, Rect rect, Vector2 offset, bool isDialog) {
        if(PrivoDor.uiDebugEnabled) Debug.Log("3 ***** LayoutManager::render: ctrl=" + ctrl + ", rect=" + rect.ToString() + ", ctrl.form=" + ctrl.getForm() + ", ctrl.name=" + ctrl.getName() + ", ctrl.debug=" + ctrl.getDebug().ToString());
        currWindowOffset = offset;
        // Cleared on each pass so that a tracker set during an earlier render is not seen by this
        // one; sliders and repeat buttons read it to ignore input while scrolling.
        currScrollTracker = null;
        LayoutManager.isDialog = isDialog;

        LayoutManager.renderStepCurrent = 0;
        PrivoDor.renderLast = "";
        Rect boundingRect = ctrl.render(rect);
        if(PrivoDor.uiDebugEnabled) Debug.Log("4 ***** LayoutManager::render: returning boundingRect=" + boundingRect.ToString());
        if (!ctrl.isCached()) {
            ctrl.saveFormState();
        }
        return boundingRect;
    }

    public static Rect render(PrivoDorControl ctrl, Rect rect) {
        return render(ctrl, rect, new Vector2(0, 0), false);
    }

    public static Rect renderDialog(PrivoDorControl ctrl, Rect rect, Vector2 offset) {
        return render(ctrl, rect, offset, true);
    }

    public static Rect getSize(PrivoDorControl ctrl, Rect rect) {
        if(PrivoDor.uiDebugEnabled) Debug.Log("1 ***** LayoutManager::getSize: ctrl=" + ctrl + ", rect=" + rect.ToString());
        // Calls the control's render with false as the second argument and returns that rect,
        // leaving untouched the per-pass state that render resets.
        Rect pSize = ctrl.render(rect, false);
        if(PrivoDor.uiDebugEnabled) Debug.Log("2 ***** LayoutManager::getSize: returning size=" + pSize.ToString());
        return pSize;
    }

    public static void setDragItem(string id) {
        currDragItemId = id;
        currDragItemDragged = false;
    }

    public static bool getDragItemDragged() {
        return currDragItemDragged;
    }

    public static void setDragItemDragged(bool b) {
        currDragItemDragged = b;
    }

    public static string getDragItem() {
        return currDragItemId;
    }

    public static void releaseDragItem() {
        currDragItemId = null;
        currDragItemDragged = false;
    }
   
    public static ScrollTracker getScrollTracker() {
        return currScrollTracker;
    }
    public static void setScrollTracker(ScrollTracker s) {
        LayoutManager.currScrollTracker = s;
    }

    public static void drawDebugRect(Rect rect) {
        LayoutManager.drawDebugRect(rect, Color.red);
    }

    public static void drawDebugRect(Rect rect, Color col) {
        // Draws only on Repaint events; the colour's alpha is forced to 0.2, and a new 1x1 texture
        // is built and destroyed on every call.
        if(Event.current.type.Equals(EventType.Repaint)) {
            col.a = 0.2f;
            Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);   
            texture.SetPixel(0, 0, col);
            texture.Apply();
            GUI.DrawTexture(rect, texture);
            GameObject.DestroyImmediate(texture, true);
        }
    }

    public static void cacheLayout(string key, PrivoDorLayout layout) {
        LayoutCacheEntry cacheEntry = null;
        if(layoutCache.ContainsKey(key)) {
            cacheEntry = layoutCache[key];
            cacheEntry.cacheTime = Time.fixedTime;
            cacheEntry.layout = layout;
        }
        else {
            cacheEntry = new LayoutCacheEntry(layout, Time.fixedTime);
            layoutCache.Add(key, cacheEntry);
        }
        // Marking the layout as cached makes render skip saveFormState for it.
        layout.setIsCached(true);
    }

    public static PrivoDorLayout getCachedLayout(string key, float maxAge) {
        if(layoutCache.ContainsKey(key)) {
            LayoutCacheEntry cacheEntry = layoutCache[key];
            // The entry must be strictly younger than maxAge: with maxAge 0.2 and an entry stored
            // at 10.0, a lookup at 10.1 returns it, but one at 10.2 removes it and returns null.
            if((Time.fixedTime - cacheEntry.cacheTime) < maxAge) {
                return cacheEntry.layout;
            }
            else {
                layoutCache.Remove(key);
                // The expired layout's form state is saved here because render skipped saving it
                // while it was cached.
                cacheEntry.layout.saveFormState();
            }
        }
        return null;
    }

    /// <summary>
    /// Unlike expiry, purging drops the entry without saving its form state; a missing key is
    /// ignored.
    /// </summary>
    public static void purgeCachedLayout(string key) {
        if(layoutCache.ContainsKey(key)) {
            layoutCache.Remove(key);
        }
    }
}
