/*
 * Builds nested immediate-mode GUI layouts in Unity: a layout control stacks its child controls
 * vertically or horizontally, a spacer reserves space, a texture control draws an image in that
 * space, and a custom control hands its drawing to a callback. A layout first measures its
 * children by rendering them with draw set to false and caches that combined bounding rect. It
 * then renders them for real, optionally aligned, eased toward a new position, or wrapped in a
 * scroll view. Each child render returns a rect relative to the rect it was given, and
 * renderChildControls shifts it back to absolute coordinates to advance the remaining space.
 * Scroll position, the scroll tracker and the animation position survive between frames through
 * FormStateManager: restoreFormState reads them before rendering and saveFormState writes them
 * afterward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PrivoDorLayout : PrivoDorControl
{
    /// <summary>
    /// Vert stacks children top to bottom, shrinking the free rect from the top, or from the bottom
    /// for bottom-aligned children; Horiz places them left to right, or from the right edge for
    /// right-aligned ones.
    /// </summary>
    protected UILayoutDirection direction = UILayoutDirection.Vert;
    protected bool animate = false;
    protected bool allowScroll = false;
    /// <summary>
    /// Rendered in list order, and order decides placement because each child consumes space from
    /// the remaining rect.
    /// </summary>
    protected List<PrivoDorControl> children = new List<PrivoDorControl>();
    /// <summary>
    /// Measured size of the children, reused by renderControl until it is older than
    /// rectCacheMaxDuration or the screen rect changes.
    /// </summary>
    protected RectObject cachedBoundingRect = null;
    protected RectObject cachedSourceRect = null;
    /// <summary>
    /// Time.fixedTime at the last measurement, compared against rectCacheMaxDuration.
    /// </summary>
    protected float boundingRectLastUpdated = 0;
    /// <summary>
    /// Screen rect at the last measurement; any change forces a new measurement even while the
    /// cache is still fresh.
    /// </summary>
    protected Rect boundingRectScreenSize = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Eased on-screen position of the layout; -1 in a coordinate means no position yet, so the
    /// first drawn frame snaps instead of easing.
    /// </summary>
    protected Vector2 animateLast = new Vector2(-1, -1);
    /// <summary>
    /// Created on the first scrolled render and kept in form state so it persists across frames;
    /// renderControl registers it with LayoutManager on each frame it scrolls.
    /// </summary>
    protected ScrollTracker scrollTracker = null;
    /// <summary>
    /// Scroll offset passed into GUI.BeginScrollView and read back from it every frame.
    /// </summary>
    protected Vector2 currScrollPos = new Vector2(0, 0);
    
    /* Styles */
    protected GUIStyle vertScrollbarStyle;
    protected GUIStyle horizScrollbarStyle;

    // Constructors
    public PrivoDorLayout() {}
    public PrivoDorLayout(string formName) {
        form = formName;
    }
    public PrivoDorLayout(string formName, string fieldName) {
        form = formName;
        name = fieldName;
    }

    /* Utility functions */

    /// <summary>
    /// Restore state from FormStateManager - should be called right before the user starts rendering the control
    /// </summary>
    public override void restoreFormState() {
        // State keys are the name plus a suffix, so the name "list" gives "list:scrollPos"; with
        // no name the keys are just the suffixes. They must match the keys saveFormState writes.
        string key = "";
        if (!String.IsNullOrEmpty(name)) {
            key = name;
        }

        if (allowScroll) {
            currScrollPos = FormStateManager.getFormValueAsVector2(key + ":scrollPos", new Vector2(0, 0));
            // The as cast leaves scrollTracker null when nothing usable was stored, and
            // renderControl then creates a fresh one.
            scrollTracker = FormStateManager.getFormValue(key + ":scrollTracker") as ScrollTracker;
        }
        if (animate) {
            // The default (-1,-1) means no stored position, so easing restarts from a snap.
            animateLast = FormStateManager.getFormValueAsVector2(key + ":animateLast", new Vector2(-1, -1));
        }

    }

    /* Accessors */
    public virtual PrivoDorLayout setDirection(UILayoutDirection d) {
        direction = d;
        return this;
    }

    public virtual PrivoDorLayout setAnimate(bool a) {
        animate = a;
        return this;
    }

    /// <summary>
    /// Returns this so calls can be chained; children are placed in the order they are added.
    /// </summary>
    public virtual PrivoDorLayout addChild(PrivoDorControl c) {
        children.Add(c);
        return this;
    }

    public virtual PrivoDorLayout addChildren(List<PrivoDorControl> l) {
        children.AddRange(l);
        return this;
    }

    public virtual PrivoDorLayout addChildren(params PrivoDorControl[] l) {
        children.AddRange(l);
        return this;
    }

    /// <summary>
    /// Replaces the current children rather than appending to them.
    /// </summary>
    public virtual PrivoDorLayout setChildren(List<PrivoDorControl> l) {
        children.Clear();
        children.AddRange(l);
        return this;
    }

    public virtual PrivoDorLayout setChildren(PrivoDorControl[] l) {
        children.Clear();
        children.AddRange(l);
        return this;
    }

    /// <summary>
    /// Get the list of child controls.  Useful for modifying specific properties of children after it has been added to a layout
    /// </summary>
    public virtual List<PrivoDorControl> getChildren() {
        // Returns the live list, so changes made through it affect later renders, although a
        // cached bounding rect can hide size changes until it expires.
        return children;
    }

    /// <summary>
    /// Remove all child controls
    /// </summary>
    public virtual PrivoDorLayout clearChildren() {
        children.Clear();
        return this;
    }

    public virtual PrivoDorLayout setAllowScroll(bool a) {
        allowScroll = a;
        return this;
    }    
    
    /// <summary>
    /// Set the max rect cache duration - note that if the screen size changes, the rect will be recalculated
    /// </summary>
    /// <param name="f">Duration, in seconds</param>
    /// <param name="set_children">If true, also modify the rect cache duration of child controls</param>
    public virtual PrivoDorLayout setRectCacheMaxDuration(float f, bool set_children) {
        rectCacheMaxDuration = f;
        // Recurses into nested layouts with set_children still true, so the whole subtree gets the
        // duration; other controls take the single-argument overload.
        if (set_children) {
            foreach (PrivoDorControl c in children) {
                if (c is PrivoDorLayout) {
                    (c as PrivoDorLayout).setRectCacheMaxDuration(f, true);
                } else {
                    c.setRectCacheMaxDuration(f);
                }
            }
        }
        return this;
    }
    
    /* Rendering methods */
    protected override void initStyles()
    {
        // Each style is fetched only once from the current GUI.skin; vertScrollbarStyle.fixedWidth
        // later narrows the scrolled content in renderControl.
        if (vertScrollbarStyle == null) {
            vertScrollbarStyle = GUI.skin.GetStyle("verticalScrollbar");            
        }
        if (horizScrollbarStyle == null) {
            horizScrollbarStyle = GUI.skin.GetStyle("horizontalScrollbar");
        }
    }
    
    /// <summary>
    /// Places each child in turn inside rect and returns the union of their placed rects, relative
    /// to rect's original top-left corner. Each child's result is shifted to absolute coordinates,
    /// and rect then shrinks from the side the child used, so the next child starts after it.
    /// Example (Vert, top aligned): with rect (10,20,100,200), children returning (0,0,50,30) and
    /// then (0,5,40,10) are placed at (10,20,50,30) and (10,55,40,10); rect.yMin goes to 50 and
    /// then 65, and the result is (0,0,50,45).
    /// </summary>
    protected virtual Rect renderChildControls(Rect rect, bool draw) {
        // The unaltered rect passed in is the "boundingRect" unless we have more than one child,
        // in which case it should be adjusted to expand the boundingRect
        float minX = rect.xMin;
        float minY = rect.yMin;
        // Starts as a zero-size rect at rect's corner, so the union always contains that corner
        // even when children are offset away from it.
        Rect boundingRect = new Rect(rect.xMin, rect.yMin, 0, 0);
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: before rect=" + rect + ", boundingRect=" + boundingRect + ", draw=" + draw);
        foreach (PrivoDorControl c in children) {
            if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: calling render for c=" + c + ", rect=" + rect + ", draw=" + draw);
            Rect ctrlRect = c.render(rect, draw);
            if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: after c.render: control boundingRect=" + ctrlRect);
            
            // After rendering, we need to know how far to move rect along
            UIControlAlignment a = c.getAlignment();
            bool isRightAligned = (a == UIControlAlignment.Right);
            bool isBottomAligned = (a == UIControlAlignment.Bottom);
            
            if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: adjusting remaining rect based on alignment: direction=" + direction + ", align=" + a);
            
            // Right and bottom alignment apply only while drawing and only to non-empty children;
            // during measurement every child is stacked as if left or top aligned. Example: with
            // rect xMin 0 and xMax 300, a 50-wide right-aligned child lands at x 250, and the free
            // area then ends at 250.
            if (direction == UILayoutDirection.Horiz && draw && isRightAligned && ctrlRect.width > 0) {
                // Right Align
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: Horiz / aligned-right");
                ctrlRect = new Rect(
                    rect.xMax - ctrlRect.width,
                    rect.yMin + ctrlRect.yMin,
                    ctrlRect.width,
                    ctrlRect.height
                );
                rect.xMax = ctrlRect.xMin;
            } else if (direction == UILayoutDirection.Horiz) {
                // "Left" align
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: Horiz / aligned-left (or draw=False)");
                ctrlRect = new Rect(
                    rect.xMin + ctrlRect.xMin,
                    rect.yMin + ctrlRect.yMin,
                    ctrlRect.width,
                    ctrlRect.height
                );
                rect.xMin = ctrlRect.xMax;
            } else if (draw && isBottomAligned && ctrlRect.height > 0) {
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: Vert / aligned-bottom");
                // A bottom-aligned child in a vertical layout sits against the current bottom
                // edge, and that edge then moves up, so later bottom-aligned children stack above
                // it.
                ctrlRect = new Rect(
                    rect.xMin + ctrlRect.xMin,
                    rect.yMax - ctrlRect.height,
                    ctrlRect.width,
                    ctrlRect.height
                );
                rect.yMax = ctrlRect.yMin;
            } else {
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: Vert / aligned-top");
                // Any other case in a vertical layout, including Center and Right alignment, and
                // bottom-aligned children during measurement.
                ctrlRect = new Rect(
                    rect.xMin + ctrlRect.xMin,
                    rect.yMin + ctrlRect.yMin,
                    ctrlRect.width,
                    ctrlRect.height
                );
                rect.yMin = ctrlRect.yMax;
            }

            if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: after c.render: transformed control boundingRect=" + ctrlRect);

            // Detect if the leftToRightRect area got large enough to cross the middle of the screen
            // Note that during the Layout event, when the size of the control is calculated, these
            // bounds can be negative, which would cause ArgumentException, so we need to check for 
            // negative values at this step in the layout process, and constrain accordingly.
            rect.xMax = Mathf.Max(rect.xMin, rect.xMax);
            rect.yMax = Mathf.Max(rect.yMin, rect.yMax);

            // Grows the union by this child's absolute rect, taken at its aligned position.
            boundingRect.xMin = Mathf.Min(boundingRect.xMin, ctrlRect.xMin);
            boundingRect.xMax = Mathf.Max(boundingRect.xMax, ctrlRect.xMax);
            boundingRect.yMin = Mathf.Min(boundingRect.yMin, ctrlRect.yMin);
            boundingRect.yMax = Mathf.Max(boundingRect.yMax, ctrlRect.yMax);
            
            if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: after c.render: remaining rect=" + rect + ", boundingRect=" + boundingRect + ", ctrlRect=" + ctrlRect);
        }

        // Convert boundingRect to relative coords
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderChildControls: after boundingRect=" + boundingRect + ", rect=" + rect);
        // Subtracting the original corner makes the result relative, the same convention every
        // child's render follows, which lets layouts nest.
        return new Rect(boundingRect.xMin-minX, boundingRect.yMin-minY, boundingRect.width, boundingRect.height);
    }

    /// <summary>
    /// Measures the children or reuses the cached measurement. When drawing, it then aligns the
    /// layout within rect, optionally eases its position, and renders the children either inside a
    /// scroll view or directly. Returns the measured bounding rect, adjusted for alignment when
    /// drawing; with no children it returns an empty rect.
    /// </summary>
    protected override Rect renderControl(Rect rect, bool draw) {
        bool isRightAligned = (align == UIControlAlignment.Right);
        bool isBottomAligned = (align == UIControlAlignment.Bottom);
        bool isCenterAligned = (align == UIControlAlignment.Center);
        Rect boundingRect = new Rect(0,0,0,0);
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: rect=" + rect + ", draw=" + draw + ", children=" + children.Count + ", align=" + align);
        if (children.Count > 0) {
            // Only recalculate bounding rect if the setup of child controls has changed. One way to mitigate this cost is to declare all controls in advance and keep them in member variables
            if (cachedBoundingRect != null && Time.fixedTime - boundingRectLastUpdated < rectCacheMaxDuration && boundingRectScreenSize == PrivoDor.screenRect) {
                boundingRect = cachedBoundingRect.rect;
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: got cached bounding rect=" + boundingRect);
                PrivoDor.boundingRectCacheHits++;
            } else {
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: no cached bounding rect, recalculating...");
                // Measurement pass: with draw false, renderChildControls places the children
                // without drawing them.
                boundingRect = renderChildControls(rect, false);
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: calculated bounding rect=" + boundingRect);
                cachedBoundingRect = new RectObject(boundingRect);
                boundingRectLastUpdated = Time.fixedTime;
                cachedSourceRect = new RectObject(rect);
                PrivoDor.boundingRectCacheMisses++;
                boundingRectScreenSize = PrivoDor.screenRect;
            }
            
            if (draw) {
                // If we are aligning the boundingRect, adjust the rect before using it
                float adjustX, adjustWidth, adjustHeight;
                // Center shifts the content by half the spare width. Example: with rect width 300,
                // measured xMin 0 and width 100, xMin becomes 100 and xMax 200, and rect narrows
                // to that span.
                if (isCenterAligned) {
                    adjustX = boundingRect.xMin;
                    adjustWidth = boundingRect.width;
                    boundingRect.xMin = (adjustX + (rect.width/2 - adjustWidth/2));
                    boundingRect.xMax = (adjustX + (rect.width/2 + adjustWidth/2));
                    rect.xMin = boundingRect.xMin;
                    rect.xMax = boundingRect.xMax;
                } else if (isRightAligned) {
                    // Right places the content against rect.width, computed from the width alone
                    // and not from rect.x; width 300 with 120 of content gives 180 to 300.
                    boundingRect.xMin = (rect.width - boundingRect.width);
                    boundingRect.xMax = rect.width;
                    rect.xMin = boundingRect.xMin;
                    rect.xMax = boundingRect.xMax;
                } else if (isBottomAligned) {
                    // Bottom: if rect is taller than the content, the content sits at rect's
                    // bottom (rect y 10, height 200 and content 50 give 160 to 210); otherwise it
                    // starts at rect.y and is limited to rect.height.
                    adjustHeight = boundingRect.height;
                    boundingRect.yMin = ((rect.height > adjustHeight) ? (rect.y + rect.height-adjustHeight) : (rect.y));
                    boundingRect.yMax = ((rect.height > adjustHeight) ? (boundingRect.yMin+adjustHeight) : (boundingRect.yMin+rect.height));
                    rect.yMin = boundingRect.yMin;
                    rect.yMax = boundingRect.yMax;
                }
                
                if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: adjusted rect=" + rect + ", boundingRect=" + boundingRect);
                
                // Each frame moves the corner 20% of the remaining distance toward its target, so
                // going from 100 toward 200 gives 120, then 136, and so on. Only xMin and yMin
                // change, so the right and bottom edges stay fixed and rect's size varies while it
                // eases.
                if (animate) {
                    // Adjust the x and y by a percentage of the difference between the previous x/y and this x/y
                    if (animateLast.x > -1) {
                        animateLast.x += (rect.xMin - animateLast.x) * 0.2f;
                        rect.xMin = animateLast.x;
                    } else {
                        animateLast.x = rect.xMin;
                    }
                    
                    if (animateLast.y > -1) {
                        animateLast.y += (rect.yMin - animateLast.y) * 0.2f;
                        rect.yMin = animateLast.y;
                    } else {
                        animateLast.y = rect.yMin;
                    }
                }
                
                // Scrolls only when scrolling is allowed and the measured content is wider or
                // taller than the rect being drawn into; otherwise the children render directly.
                if (allowScroll && (boundingRect.width > rect.width || boundingRect.height > rect.height)) {
                    // Start scroll region
                    if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: We need to scroll: rect=" + rect + ", boundingRect=" + boundingRect);
                    float yDelta = 0;
                    // The tracker is used only when LayoutManager.isDialog is set or
                    // GetActiveDialog returns an empty string; otherwise yDelta stays 0.
                    if (LayoutManager.isDialog || DialogManager.GetActiveDialog() == "") {
                        if (scrollTracker == null) {
                            scrollTracker = new ScrollTracker();
                        }
                        // We need to manually translate these rects as we are out of the context of the rendering event
                        Rect trackingRect = new Rect(
                            LayoutManager.currWindowOffset.x + PrivoDor.currGuiGroupRect.xMin + rect.xMin,
                            LayoutManager.currWindowOffset.y + PrivoDor.currGuiGroupRect.yMin + rect.yMin,
                            rect.width,
                            rect.height
                        );
                        scrollTracker.setRect(trackingRect);
                        if (debug) LayoutManager.drawDebugRect(rect, Color.white);
                        LayoutManager.setScrollTracker(scrollTracker);
                        // The delta is added after BeginScrollView has used the current position,
                        // so it takes effect in the next frame's scroll view.
                        yDelta = scrollTracker.getYDelta();
                    }
                    // Content starts at 0,0 in the scroll view's own coordinates, and its width
                    // drops by the vertical scrollbar's fixedWidth plus one; vertScrollbarStyle
                    // must already have been set by initStyles.
                    Rect contentRect = new Rect(0, 0, boundingRect.width - vertScrollbarStyle.fixedWidth - 1, boundingRect.height);
                    currScrollPos = GUI.BeginScrollView(rect, currScrollPos, contentRect);
                    currScrollPos.y += yDelta;
                    if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: calling renderChildControls for scrolling area: rect=" + rect + ", contentRect=" + contentRect + ", currScrollPos=" + currScrollPos);
                    // Children render in the scroll view's local space; BeginScrollView and
                    // EndScrollView must stay paired within the same event.
                    Rect childControlsBoundingRect = renderChildControls(contentRect, true);
                    if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: after renderChildControls: updated cachedBoundingRect=" + childControlsBoundingRect);
                    GUI.EndScrollView();
                    // End scroll region
                } else {
                    // Clears the LayoutManager tracker when this layout does not scroll;
                    // PrivoDorButton reads that tracker to decide whether a click happened
                    // mid-scroll.
                    LayoutManager.setScrollTracker(null);
                    if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: calling renderChildControls for non-scrolling area: rect=" + rect);
                    // The returned rect is only logged; this method still returns the measured
                    // boundingRect.
                    Rect childControlsBoundingRect = renderChildControls(new Rect(rect.xMin, rect.yMin, rect.width, rect.height), true);
                    if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: after renderChildControls: updated cachedBoundingRect=" + childControlsBoundingRect);
                }
            }
            
            // Remove the form if the form name is set
            if (!String.IsNullOrEmpty(form)) {
                // Pops only when a form name is set and there are children; with no children
                // nothing is popped.
                FormStateManager.popForm();
            }
        }
        
        // Return boundingRect
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLayout::renderControl: returning boundingRect=" + boundingRect); 
        return boundingRect;
    }

    /// <summary>
    /// Saves the current form state - should be called after the user is done rendering the control.
    /// </summary>
    public override void saveFormState() {
        // Add the form if the form name is set
        if (!String.IsNullOrEmpty(form)) {
            // Pushing the form scopes the keys below and the children's saved state to that form;
            // the matching pop comes at the end of this method.
            FormStateManager.pushForm(form);
        }

        // Use the name as the base name if set, else it will just be accessed directly on the form
        string key = "";
        if (!String.IsNullOrEmpty(name)) {
            key = name;
        }
        
        // Each value is saved only when its feature is on, mirroring what restoreFormState reads
        // back.
        if (allowScroll) {
            FormStateManager.setFormValue(key + ":scrollPos", currScrollPos);
        }
        
        if (animate) {
            FormStateManager.setFormValue(key + ":animateLast", animateLast);
        }
        
        if (allowScroll && scrollTracker != null) {
            FormStateManager.setFormValue(key + ":scrollTracker", scrollTracker);
        }

        // Children save after this layout's own values, while the form is still pushed.
        foreach (PrivoDorControl c in children) {
            c.saveFormState();
        }
        
        if (!String.IsNullOrEmpty(form)) {
            FormStateManager.popForm();
        }
        
    }
}

[System.Serializable]
public class PrivoDorSpacer : PrivoDorControl
{
    public PrivoDorSpacer() {}
    /// <summary>
    /// Height defaults to 0, so new PrivoDorSpacer(20) reserves width only.
    /// </summary>
    public PrivoDorSpacer(float width, float height = 0) {
        setWidth(width);
        setHeight(height);
    }

    protected override void initStyles()
    {
        // No style
    }
    
    /// <summary>
    /// Reserves the space that getBounds computes and draws nothing; the result is made relative to
    /// rect, as layouts expect.
    /// </summary>
    protected override Rect renderControl(Rect rect, bool draw) {
        Rect boundingRect = new Rect();
        if (draw) {
            boundingRect = getBounds(rect, true);
        } else {
            boundingRect = getBounds(rect, false);
        }
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorSpacer::renderControl: rect=" + rect + ", draw=" + draw + ", calculated boundingRect=" + boundingRect);
        return new Rect(boundingRect.xMin-rect.xMin, boundingRect.yMin-rect.yMin, boundingRect.width, boundingRect.height);
    }
}

[System.Serializable]
public class PrivoDorTexture : PrivoDorSpacer
{
    protected Texture2D texture;
    protected ScaleMode scaleMode = ScaleMode.StretchToFill;
    
    public PrivoDorTexture(Texture2D t) {
        texture = t;
    }
    public PrivoDorTexture(Texture2D t, ScaleMode m) {
        texture = t;
        scaleMode = m;
    }
    
    /// <summary>
    /// Reuses the spacer's sizing, then turns the relative result back into absolute coordinates
    /// for drawing. It draws only on Repaint events and only when texture converts to true, which a
    /// null or destroyed Unity object does not.
    /// </summary>
    protected override Rect renderControl(Rect rect, bool draw) {
        Rect boundingRect = base.renderControl(rect, draw);
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorTexture::renderControl: rect=" + rect + ", draw=" + draw + ", calculated boundingRect=" + boundingRect);
        if (draw && texture) {
            if (Event.current.type.Equals(EventType.Repaint)) {
                GUI.DrawTexture(new Rect(rect.xMin+boundingRect.xMin, rect.yMin+boundingRect.yMin, boundingRect.width, boundingRect.height), texture, scaleMode);
            }
        }
        return boundingRect;
    }
}

[System.Serializable]
public class PrivoDorCustom : PrivoDorControl
{
    /// <summary>
    /// Every constructor wraps its callback into this three-argument form, and the third argument
    /// receives clickData.
    /// </summary>
    protected System.Func<Rect, bool, object, Rect> onDraw;

    /* Constructors */
    public PrivoDorCustom(System.Func<Rect, bool, Rect> f) {
        onDraw = (r, b, o) => f(r, b);
    }
    public PrivoDorCustom(System.Func<Rect, bool, Mood, Rect> f) {
        // The Mood overloads cast the data argument to Mood before calling the callback.
        onDraw = (r, b, o) => f(r, b, (Mood) o);
    }
    public PrivoDorCustom(System.Func<Rect, bool, object, Rect> f, object data) {
        onDraw = f;
        clickData = data;
    }
    public PrivoDorCustom(System.Func<Rect, bool, Mood, Rect> f, object data) {
        onDraw = (r, b, o) => f(r, b, (Mood) o);
        clickData = data;
    }
    
    protected override Rect renderControl(Rect rect, bool draw) {
        Rect boundingRect = new Rect(0, 0, 0, 0);
        // Without a callback the control takes no space; otherwise the callback's rect is returned
        // unchanged, and layouts will treat it as relative to rect.
        if (onDraw != null) {
            // Both branches pass the same value: clickData, or null when it is unset.
            if (clickData != null) {
                boundingRect = onDraw(rect, draw, clickData);
            } else {
                boundingRect = onDraw(rect, draw, null);
            }
        }
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorCustom::renderControl: returning boundingRect=" + boundingRect);
        return boundingRect;
    }
}
