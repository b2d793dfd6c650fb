/*
 * Each late update copies the profiler's previous-frame end tick, current-frame start tick and
 * current-frame end tick into fields and into the bar renderer's descriptor. It then lays out the
 * frame markers in pixels using the bar graph's timeStart and timeScale. If the current frame
 * starts beyond the visible span, every marker image and label is hidden. Otherwise the left
 * background covers the time before the frame start, lines mark the previous end and the current
 * end, and the right background covers the rest of the view. The bar graph compares the recorded
 * start and end to pick its running or paused colour.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerBarsSection : ManualBehaviour {
    [SerializeField] public UIDeepProfilerBarGraph barGraphRef;
    [SerializeField] public RectTransform rectTrans;
    [SerializeField] public RectTransform leftBgTrans;
    [SerializeField] public RectTransform rightBgTrans;
    [SerializeField] public RectTransform prevEndLineTrans;
    [SerializeField] public RectTransform currentEndLineTrans;
    [SerializeField] public RectTransform prevEndTextTrans;
    [SerializeField] public RectTransform currentEndTextTrans;
    [SerializeField] public Image leftBgImage;
    [SerializeField] public Image rightBgImage;
    [SerializeField] public Image prevEndLineImage;
    [SerializeField] public Image currentEndLineImage;
    [SerializeField] public Text prevTickEndText;
    [SerializeField] public Text currentTickEndText;
    [SerializeField] public Color runningBgColor;
    [SerializeField] public Color pausedBgColor;
    [SerializeField] public Color runningLineColor;
    [SerializeField] public Color pausedLineColor;

    /// <summary>
    /// Raw tick values; the code below converts them to microseconds by dividing by freq and
    /// multiplying by 1000000.
    /// </summary>
    public long _record_prev_end;
    public long _record_current_start;
    public long _record_current_end;

    public bool mouseIn => rectTrans.GetMouseIn();

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnCreate() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnDestroy() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool _OnInit() {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnFree() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnRegEvent() {

    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnUnregEvent() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnOpen() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnClose() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnLateUpdate() {
        UpdateCurrentFrameScope();
    }

    #endregion

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCurrentFrameScope() {
        _record_prev_end = barGraphRef.profiler.profiler.prev_end_frame_event_time;
        _record_current_start = barGraphRef.profiler.profiler.current_start_frame_event_time;
        _record_current_end = barGraphRef.profiler.profiler.current_end_frame_event_time;

        barGraphRef.barRenderer.desc.prev_end_frame_event_time = barGraphRef.profiler.profiler.prev_end_frame_event_time;
        barGraphRef.barRenderer.desc.current_start_frame_event_time = barGraphRef.profiler.profiler.current_start_frame_event_time;
        barGraphRef.barRenderer.desc.current_end_frame_event_time = barGraphRef.profiler.profiler.current_end_frame_event_time;

        var freq = barGraphRef.barRenderer.barGraph.profiler.freq;
        // The visible span in microseconds is width * timeScale. With width 800 and scale 2 the
        // span is 1600, so a frame starting 2000 microseconds after timeStart is off screen.
        if (((double)_record_current_start / freq * 1000000 - barGraphRef.timeStart) > rectTrans.rect.width * barGraphRef.timeScale) {
            leftBgTrans.localPosition = new Vector3(rectTrans.rect.width, 0f, 0f);
            rightBgTrans.localPosition = new Vector3(leftBgTrans.localPosition.x, 0f, 0f);
            // This X is measured from the current frame's start rather than from timeStart, so a
            // previous end that comes before the current start gives a negative X.
            prevEndLineTrans.localPosition = new Vector3((float)((double)(_record_prev_end - _record_current_start) / freq * 1000000) / (float)barGraphRef.timeScale, 0f, 0f);
            prevEndTextTrans.localPosition = new Vector3(prevEndLineTrans.localPosition.x + 5f, -10f, 0f);
            currentEndLineTrans.localPosition = new Vector3(rectTrans.rect.width, 0f, 0f);
            currentEndTextTrans.localPosition = new Vector3(currentEndLineTrans.localPosition.x + 5f, -10f, 0f);

            rightBgImage.enabled = false;
            leftBgImage.enabled = false;
            prevEndLineImage.enabled = false;
            currentEndLineImage.enabled = false;
            prevTickEndText.enabled = false;
            currentTickEndText.enabled = false;
            return;
        }
        rightBgImage.enabled = true;
        leftBgImage.enabled = true;
        prevEndLineImage.enabled = true;
        currentEndLineImage.enabled = true;
        prevTickEndText.enabled = true;
        currentTickEndText.enabled = true;

        prevEndLineTrans.localPosition = new Vector3((float)((double)(_record_prev_end - _record_current_start) / freq * 1000000) / (float)barGraphRef.timeScale, 0f, 0f);
        prevEndTextTrans.localPosition = new Vector3(prevEndLineTrans.localPosition.x + 5f, -10f, 0f);
        leftBgTrans.localPosition = new Vector3(0f, 0f, 0f);
        // The left background's width is the frame start's offset from timeStart in pixels; for
        // example a start at 1000 microseconds, timeStart 0 and scale 2 give 500 px.
        leftBgTrans.sizeDelta = new Vector3((float)((double)_record_current_start / freq * 1000000 - barGraphRef.timeStart) / (float)barGraphRef.timeScale, 0f, 0f);

        // The end line and the right background are shown only when the current frame's end falls
        // inside the visible span.
        if ((double)_record_current_end / freq * 1000000 - barGraphRef.timeStart < rectTrans.rect.width * barGraphRef.timeScale) {
            var frame_timeline_end = (double)(_record_current_end) / freq * 1000000;
            // For example, a frame running from 1000 to 1400 microseconds at scale 2 puts the end
            // line at 200 px.
            currentEndLineTrans.localPosition = new Vector3((float)((frame_timeline_end - (double)_record_current_start / freq * 1000000) / barGraphRef.timeScale), 0f, 0f);
            currentEndTextTrans.localPosition = new Vector3(currentEndLineTrans.localPosition.x + 5f, -10f, 0f);

            rightBgTrans.localPosition = new Vector3(currentEndLineTrans.localPosition.x, 0f, 0f);
            // The right background takes whatever span is left after the frame length; in the same
            // example that is (1600 - 400) / 2 = 600 px.
            rightBgTrans.sizeDelta = new Vector3((float)((rectTrans.rect.width * barGraphRef.timeScale - (frame_timeline_end - (double)_record_current_start / freq * 1000000)) / barGraphRef.timeScale), 0f, 0f);

            currentEndLineImage.enabled = true;
            rightBgImage.enabled = true;
        } else {
            currentEndLineImage.enabled = false;
            rightBgImage.enabled = false;
        }
    }
}
