/*
 * Draws a zoomable, pannable profiler timeline and handles mouse picking on it. Each late update
 * reads the mouse state and applies mouse and keyboard input to timeStart and timeScale. It then
 * copies the view, highlight, thread range and frame-line data into the descriptor of a
 * DeepProfilerBarRenderer and asks it to draw. The renderer is created in _OnOpen and released in
 * _OnClose and _OnFree, so _OnLateUpdate needs _OnOpen to have run first. Picking reads the
 * renderer's mousePickResult, places a highlight block over the picked function or talent, and
 * fills a hover tip that is kept inside the parent rect.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerBarGraph : ManualBehaviour {
    #region 成员

    #region Inspector

    public UIDeepProfiler profiler;

    public RectTransform barSectionRect;
    public RectTransform hoverTipRect;
    public RectTransform scrollBarRect;
    public RectTransform maskPanelRect;
    public RectTransform blocksGroupRect;

    public DeepProfilerBarRenderableDesc barRendererDesc;
    public UIDeepProfilerTimelineRuler timelineRuler;
    public UIDeepProfilerBarsSection barsSection;
    public UIDeepProfilerThreadList threadList;

    public GameObject hoverTipGo;
    public Text hoverTipText;

    [Header("Graph Args")]
    // in microseconds, microseconds per pixel, only accurate to 3 decimal
    public double timeScale;
    public const double kMinTimeScale = 0.002f;
    public const double kMaxTimeScale = 500f;
    // in microseconds, the start time of the view bounds on the time axis
    public double timeStart;
    public const float kTimeScaleSens = 1.20f;
    public float mouseWheelSens;
    public float horizontalSens;

    /// <summary>
    /// Both bounds go through ReverseEaseInOutQuad once, when the type loads, and feed the
    /// left_s_sens and right_s_sens formulas.
    /// </summary>
    public static readonly float kMinTimeScale_t = DeepProfilerUtil.ReverseEaseInOutQuad(kMinTimeScale);
    public static readonly float kMaxTimeScale_t = DeepProfilerUtil.ReverseEaseInOutQuad(kMaxTimeScale);

    public IntRange threadRange; // should be the threads in view for rect based occlusion culling

    /// <summary>
    /// The entry last picked under the mouse. Each late update forwards its entryIndex to the
    /// renderer, or -1 when it is null, and _OnFree clears it.
    /// </summary>
    public DPEntry highlightEntry;

    #endregion

    #region 状态

    public DeepProfilerBarRenderer barRenderer;

    // mouse states
    public Vector2 mousePos;
    public bool mouseInTimelineRuler;
    public bool mouseInBarsSection;
    public bool mouseInScrollBar;
    public bool mouseInAffinityMaskPanel;
    /// <summary>
    /// Horizontal mouse offset across the bars section, recomputed each frame by
    /// CalculateMouseStates; both the hover time and the hover tip position use it.
    /// </summary>
    public float mouseHoverPosCoord;
    /// <summary>
    /// Time under the mouse in microseconds, timeStart + mouseHoverPosCoord * timeScale; for
    /// example 1000 + 100 * 2 = 1200.
    /// </summary>
    public double mouseHoverTime;

    /// <summary>
    /// Position of timeScale normalized between kMinTimeScale and kMaxTimeScale, recomputed
    /// whenever the zoom changes.
    /// </summary>
    public float time_scale_t;
    /// <summary>
    /// Multipliers on the keyboard zoom and pan steps: left applies to the Up and Left keys, right
    /// to the Down and Right keys. They are recomputed in _OnInit and after a wheel zoom or an
    /// Up-key zoom.
    /// </summary>
    public float left_s_sens;
    public float right_s_sens;

    /// <summary>
    /// Set by a left-button press and cleared by a left-button release, and both are only seen
    /// while the mouse is over the bars section.
    /// </summary>
    public bool isDragging;
    #endregion

    #endregion

    #region 方法

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnCreate() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnDestroy() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool _OnInit() {
        time_scale_t = DeepProfilerUtil.ReverseEaseInOutQuad(timeScale);
        time_scale_t = (float)((timeScale - kMinTimeScale) / (kMaxTimeScale - kMinTimeScale));
        // The 0.05 term keeps the denominator nonzero when time_scale_t equals the bound value.
        // The wheel and Up-key paths recompute these values with a factor of 5 and a term of 0.01
        // instead.
        left_s_sens = (float)(3f * horizontalSens / (time_scale_t - kMinTimeScale_t + 0.05f) * (kMaxTimeScale - kMinTimeScale));
        right_s_sens = (float)(3f * horizontalSens / ((1 - time_scale_t) - (1 - kMaxTimeScale_t) + 0.05f) * (kMaxTimeScale - kMinTimeScale));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnFree() {
        // Releases the renderer made in _OnOpen and drops the picked entry so that no reference to
        // it survives a free.
        barRenderer.Release();
        highlightEntry = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnRegEvent() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnUnregEvent() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnOpen() {
        // Each open makes a new renderer and links it back to this graph, so the renderer can
        // reach the profiler, the view range and the sections.
        barRenderer = profiler.profiler._render_device_agent.New<DeepProfilerBarRenderer>();
        barRenderer.barGraph = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnClose() {
        barRenderer.Release();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnLateUpdate() {
        // Mouse state is read before input, so UserInput and the descriptor both use this frame's
        // hover position.
        CalculateMouseStates();
        UserInput();
        // The index is reset first so the renderer gets -1 whenever nothing is picked.
        barRenderer._desc.highlightEntryIndex = -1;
        if (highlightEntry != null) {
            barRenderer._desc.highlightEntryIndex = highlightEntry.entryIndex;
        }
        // Only the threads that the ruler reports as visible are passed to the render device.
        threadRange.Set(timelineRuler.firstVisitThreadIndex, timelineRuler.lastVisitThreadIndex);
        barRenderer.devices.device.UpdateThreadRange(threadRange);
        // The bar area height leaves out 40 pixels, matching the -40 Y shift on the next line, and
        // is divided by the fixed constant 656.
        barRenderer.desc.barSectionHeight = (barsSection.rectTrans.rect.height - 40f) / 656;
        barRenderer.desc.barSectionYAxixShift = -40f;
        barRenderer.desc.blockHeight = DeepProfilerBarRenderer.kTalentBarHeight;
        barRenderer.desc.blockGapHeight = DeepProfilerBarRenderer.kTalentBarGapHeight;
        barRenderer.desc.barSectionMouseIn = mouseInBarsSection;
        barRenderer.desc.timeStart = timeStart;
        // The visible end is the width in pixels times microseconds per pixel, added to timeStart;
        // for example width 800 at timeScale 2 gives timeStart + 1600.
        barRenderer.desc.timeEnd = timeStart + barsSection.rectTrans.rect.width * timeScale;
        barRenderer.desc.timeScale = timeScale;
        barRenderer.desc.mouseHoverPos = new Vector3(mouseHoverPosCoord, -100, 0);
        barRenderer.desc.mouseHoverTime = mouseHoverTime;
        barRenderer.frameGraphDesc.prevEndLinePos = barsSection.prevEndLineTrans.localPosition.x;
        barRenderer.frameGraphDesc.prevEndLineWidth = barsSection.prevEndLineTrans.sizeDelta.x;
        // The running colour is used when the current frame's end tick is past its start tick;
        // otherwise the paused colour is used.
        barRenderer.frameGraphDesc.currentColor = barsSection._record_current_end > barsSection._record_current_start ? barsSection.runningLineColor : barsSection.pausedLineColor;
        barRenderer._desc.selectForeColor = new Color(1, 1, 1, 1.0f);
        barRenderer._desc.selectBackColor = new Color(1, 1, 1, 0.35f);

        // The tip is hidden by default each frame and is shown again only by BarGraphPicking, when
        // the mouse is in the bars section over a pick result.
        hoverTipRect.gameObject.SetActive(false);

        if (mouseInBarsSection) {
            // Picking
            BarGraphPicking();
        }

        // Drawing runs only after every descriptor field above has been set for this frame.
        barRenderer.OnDrawGUI();
        RefreshOrdinalMappingTable();
    }

    #endregion

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateMouseStates() {
        mousePos = Input.mousePosition;

        mouseInTimelineRuler = timelineRuler.mouseIn;
        mouseInBarsSection = barsSection.mouseIn;
        mouseInScrollBar = scrollBarRect != null && scrollBarRect.GetMouseIn();
        mouseInAffinityMaskPanel = maskPanelRect != null && maskPanelRect.GetMouseIn();

        mouseHoverPosCoord = mousePos.x - barsSection.rectTrans.GetMouseInPos().x;
        // The offset is treated as pixels and converted to microseconds with timeScale.
        mouseHoverTime = timeStart + mouseHoverPosCoord * timeScale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserInput() {
        // All input is ignored unless the mouse is over the bars section.
        if (mouseInBarsSection) {
            // Mouse Drag
            if (Input.GetMouseButtonDown(0)) {
                isDragging = true;
            }
            if (Input.GetMouseButtonUp(0)) {
                isDragging = false;
            }
            if (isDragging) {
                // While dragging, the vertical scroll delta pans the view by delta.y * timeScale *
                // mouseWheelSens microseconds, and timeStart is clamped at 0.
                timeStart = timeStart - OSInput.GetMouseScrollDelta().y * timeScale * mouseWheelSens;
                if (timeStart < 0) {
                    timeStart = 0;
                }
            }

            // Mouse Wheel
            if (OSInput.GetMouseScrollDelta().x != 0) {
                // Horizontal scroll pans by delta.x * timeScale * 0.1 * horizontalSens
                // microseconds, clamped at 0.
                timeStart -= OSInput.GetMouseScrollDelta().x * timeScale * 0.1f * horizontalSens;
                if (timeStart < 0) {
                    timeStart = 0;
                }
            }
            if (OSInput.GetMouseScrollDelta().z != 0) {
                double before = timeScale;
                // Each wheel step multiplies timeScale by 1 - 0.2 * z * mouseWheelSens and then
                // clamps it to the bounds. For example z = 1 with a sensitivity of 1 turns 2.0
                // into 1.6 microseconds per pixel, which zooms in.
                timeScale = timeScale * (1 - OSInput.GetMouseScrollDelta().z * 0.2f * mouseWheelSens);
                if (timeScale < kMinTimeScale) {
                    timeScale = kMinTimeScale;
                }
                if (timeScale > kMaxTimeScale) {
                    timeScale = kMaxTimeScale;
                }
                double after = timeScale;
                var mouseInXCoord = mousePos.x - barsSection.rectTrans.GetMouseInPos().x;
                // Keeps the time under the cursor fixed. With the cursor at 100 px and the scale
                // going from 2.0 to 1.6, timeStart gains 40, so the time under the cursor is
                // timeStart + 200 before and timeStart + 40 + 160 after.
                timeStart += (mouseInXCoord) * (before - after);
                time_scale_t = DeepProfilerUtil.ReverseEaseInOutQuad(timeScale);
                time_scale_t = (float)((timeScale - kMinTimeScale) / (kMaxTimeScale - kMinTimeScale));
                left_s_sens = (float)(5f * horizontalSens / (time_scale_t - kMinTimeScale_t + 0.01f) * (kMaxTimeScale - kMinTimeScale));
                right_s_sens = (float)(5f * horizontalSens / ((1 - time_scale_t) - (1 - kMaxTimeScale_t) + 0.01f) * (kMaxTimeScale - kMinTimeScale));
                if (timeStart < 0) {
                    timeStart = 0;
                }
            }

            // Keyboard
            if (Input.GetKey(KeyCode.UpArrow)) {
                // Holding Up shrinks timeScale every frame by a step proportional to left_s_sens,
                // which zooms in; holding Down grows it by a step proportional to right_s_sens.
                timeScale = timeScale * (1 - horizontalSens * left_s_sens * 0.00005f);
                if (timeScale < kMinTimeScale) {
                    timeScale = kMinTimeScale;
                }
                if (timeScale > kMaxTimeScale) {
                    timeScale = kMaxTimeScale;
                }
                time_scale_t = DeepProfilerUtil.ReverseEaseInOutQuad(timeScale);
                time_scale_t = (float)((timeScale - kMinTimeScale) / (kMaxTimeScale - kMinTimeScale));
                left_s_sens = (float)(5f * horizontalSens / (time_scale_t - kMinTimeScale_t + 0.01f) * (kMaxTimeScale - kMinTimeScale));
                right_s_sens = (float)(5f * horizontalSens / ((1 - time_scale_t) - (1 - kMaxTimeScale_t) + 0.01f) * (kMaxTimeScale - kMinTimeScale));
            }
            if (Input.GetKey(KeyCode.DownArrow)) {
                timeScale = timeScale * (1 + horizontalSens * right_s_sens * 0.00005f);
                if (timeScale < kMinTimeScale) {
                    timeScale = kMinTimeScale;
                }
                if (timeScale > kMaxTimeScale) {
                    timeScale = kMaxTimeScale;
                }
                time_scale_t = DeepProfilerUtil.ReverseEaseInOutQuad(timeScale);
                if (timeStart < 0) {
                    timeStart = 0;
                }
            }
            if (Input.GetKey(KeyCode.LeftArrow)) {
                // Left pans earlier by horizontalSens * timeScale * left_s_sens / 100 microseconds
                // per frame, clamped at 0. Right pans later by the same form using right_s_sens.
                timeStart = timeStart - horizontalSens * timeScale * left_s_sens * 0.01f;
                if (timeStart < 0) {
                    timeStart = 0;
                }
            }
            if (Input.GetKey(KeyCode.RightArrow)) {
                timeStart = timeStart + horizontalSens * timeScale * right_s_sens * 0.01f;
            }
        }
    }

    // x = t range (0,1)
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double EaseInOutQuad(float t) {
        return DeepProfilerUtil.EaseInOutQuad(t);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ReverseEaseInOutQuad(double currentScale) {
        return DeepProfilerUtil.ReverseEaseInOutQuad(currentScale);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBarAlphaScale(float scale) {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BarGraphPicking() {
        // A pick counts only when the result exists and its entryIndex is not negative; otherwise
        // the highlight block and its text are hidden.
        if (barRenderer.desc.mousePickResult != null && barRenderer.desc.mousePickResult.entryIndex >= 0) {
            highlightEntry = barRenderer.desc.mousePickResult;
            hoverTipGo.SetActive(false);
            if (barRenderer.desc.mousePickResult.entryType == DPEntryType.FUNC) {
                DPEntryFunc func = barRenderer.desc.mousePickResult as DPEntryFunc;
                barRenderer.highlightBlockRect.gameObject.SetActive(true);
                barRenderer.highlightBlockText.gameObject.SetActive(true);
                // Ticks become microseconds through / freq * 1000000; for example 3000 ticks at a
                // freq of 1000000 is 3000 microseconds.
                double startTime = (double)func.start / barRenderer.barGraph.profiler.freq * 1000000;
                double endTime = (double)(func.start + func.length) / barRenderer.barGraph.profiler.freq * 1000000;
                // The multiply and divide by the width cancel, so X is (startTime - timeStart) /
                // timeScale pixels. With timeStart 1000 and timeScale 2, a start at 3000
                // microseconds lands at 1000 px. The block width follows the same rule, applied to
                // the duration.
                barRenderer.highlightBlockRect.localPosition = new Vector3(barsSection.rectTrans.rect.width * (float)((startTime - timeStart) / timeScale / barsSection.rectTrans.rect.width), barRenderer.highlightBlockRect.localPosition.y, barRenderer.highlightBlockRect.localPosition.z);
                barRenderer.highlightBlockRect.sizeDelta = new Vector2(barsSection.rectTrans.rect.width * (float)((endTime - startTime) / timeScale / barsSection.rectTrans.rect.width), barRenderer.highlightBlockRect.sizeDelta.y);
                barRenderer.highlightBlockText.SetText(func.name);
            } else if (barRenderer.desc.mousePickResult.entryType == DPEntryType.TALENT) {
                barRenderer.highlightBlockRect.gameObject.SetActive(true);
                barRenderer.highlightBlockText.gameObject.SetActive(true);
                // A talent is looked up by entryIndex in the profiler's talentsDataMap, and its
                // times come from begin and end rather than start and length.
                var talent = barRenderer.barGraph.profiler.talentsDataMap[barRenderer.desc.mousePickResult.entryIndex];
                double startTime = (double)talent.begin / barRenderer.barGraph.profiler.freq * 1000000;
                double endTime = (double)(talent.end) / barRenderer.barGraph.profiler.freq * 1000000;
                barRenderer.highlightBlockRect.localPosition = new Vector3(barsSection.rectTrans.rect.width * (float)((startTime - timeStart) / timeScale / barsSection.rectTrans.rect.width), barRenderer.highlightBlockRect.localPosition.y, barRenderer.highlightBlockRect.localPosition.z);
                barRenderer.highlightBlockRect.sizeDelta = new Vector2(barsSection.rectTrans.rect.width * (float)((endTime - startTime) / timeScale / barsSection.rectTrans.rect.width), barRenderer.highlightBlockRect.sizeDelta.y);
                barRenderer.highlightBlockText.SetText(talent.name);
            }
        } else {
            barRenderer.highlightBlockRect.gameObject.SetActive(false);
            barRenderer.highlightBlockText.gameObject.SetActive(false);
        }

        // Refresh Hover Tip
        if (mouseHoverPosCoord >= 0 && mouseHoverPosCoord <= barsSection.rectTrans.rect.width && barRenderer.desc.mousePickResult != null) {
            hoverTipGo.SetActive(true);
            var blockIndex = barRenderer.desc.mousePickResult.entryIndex;
            if (barRenderer.desc.mousePickResult is DPEntryFunc func) {
                // Function cost is shown in milliseconds as (end - start) / freq * 1000; for
                // example 5000 ticks at a freq of 1000000 is 5 ms.
                hoverTipText.text = $"Name: {func.name}, BlockIndex: {blockIndex}, TimeCost: {(float)(func.end - func.start) /profiler.freq * 1000.0f} ms";
            } else if(barRenderer.desc.mousePickResult is DPEntryTalent talent) {
                hoverTipText.text = $"Name: {talent.name}, BlockIndex: {blockIndex}";
            } else if(barRenderer.desc.mousePickResult is DPEntryAnyLevel anyThing) {
                hoverTipText.text = $"Name: {anyThing.name}, BlockIndex: {blockIndex}";
            }
            hoverTipRect.gameObject.SetActive(true);
        } else {
            barRenderer.entryHoverElement.SetActive(false);
            hoverTipRect.gameObject.SetActive(false);
        }

        // Set HoverTip Position
        hoverTipRect.localPosition = new Vector3(mouseHoverPosCoord + 10, hoverTipRect.localPosition.y, hoverTipRect.localPosition.z);
        hoverTipText.transform.localPosition = new Vector3(0, hoverTipText.transform.localPosition.y, hoverTipText.transform.localPosition.z);
        if (hoverTipRect.localPosition.x + hoverTipRect.rect.width > barsSection.rectTrans.parent.GetComponent<RectTransform>().rect.width) {
            if (hoverTipText.transform.localPosition.x + hoverTipRect.localPosition.x + hoverTipRect.rect.width > barsSection.rectTrans.parent.GetComponent<RectTransform>().rect.width) {
                // When the tip would pass the parent's right edge, the text moves left by the
                // overflow; for example a parent width of 1000 with the tip at 900 and 200 wide
                // gives a text X of -100.
                hoverTipText.transform.localPosition = new Vector3(barsSection.rectTrans.parent.GetComponent<RectTransform>().rect.width - hoverTipRect.localPosition.x - hoverTipRect.rect.width, hoverTipText.transform.localPosition.y, hoverTipText.transform.localPosition.z);
            }
        }
        // Making the tip the last sibling lets UGUI draw it over its siblings.
        hoverTipRect.SetAsLastSibling();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshOrdinalMappingTable() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void BarGraphInteraction() {
    }

    #endregion
}
