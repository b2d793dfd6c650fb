/*
 * Holds what the deep profiler's bar drawing reads and writes, and picks the entry under the
 * mouse. DeepProfilerRenderDeviceAgent ties a DeepProfilerModel to one render device and makes
 * renderers that point back to it. The device's threadRange limits which thread rows OnDrawGUI
 * searches. The renderable desc carries the view's times in microseconds and the frame's event
 * times in ticks, so OnDrawGUI converts the mouse time to ticks before comparing it with entries
 * of the model's current slot.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class DeepProfilerBarRenderableDesc {
    /// <summary>
    /// -1 means no entry is highlighted.
    /// </summary>
    public int highlightEntryIndex = -1;
    public Color selectForeColor;
    public Color selectBackColor;
    public float barSectionHeight;
    public float barSectionYAxixShift;
    public float blockHeight;
    public float blockGapHeight;
    public bool barSectionMouseIn;
    // in microseconds
    public double timeStart;
    public double timeEnd;
    public double timeScale;
    public Vector3 mouseHoverPos;
    public double mouseHoverTime;
    // in ticks
    public long prev_end_frame_event_time;
    public long current_start_frame_event_time;
    public long current_end_frame_event_time;
    public DPEntry mousePickResult;
}

public class DeepProfilerFrameGraphDesc {
    public float prevEndLinePos;
    public float prevEndLineWidth;
    public Color currentColor;
}

// The device the bars are drawn with: it culls to the thread rows in view.
public class DeepProfilerRenderDevice {
    /// <summary>
    /// An inclusive range of thread ordinals: OnDrawGUI accepts a row when min &lt;= ordinal &lt;=
    /// max.
    /// </summary>
    public IntRange threadRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateThreadRange(IntRange range) {
        threadRange = range;
    }
}

// Makes the renderers that draw the model's entries.
public class DeepProfilerRenderDeviceAgent {
    public DeepProfilerModel model;
    public DeepProfilerRenderDevice device = new DeepProfilerRenderDevice();

    public DeepProfilerRenderDeviceAgent(DeepProfilerModel model) {
        this.model = model;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public T New<T>() where T : DeepProfilerBarRenderer, new() {
        // The initializer sets devices, which is the renderer's only way to reach the model and
        // the thread range.
        return new T { devices = this };
    }
}

// Draws the bar graph of the model's current frame; here it picks the entry under the mouse.
public class DeepProfilerBarRenderer {
    public const float kTalentBarHeight = 16f;
    public const float kTalentBarGapHeight = 2f;

    public DeepProfilerRenderDeviceAgent devices;
    public UIDeepProfilerBarGraph barGraph;
    public DeepProfilerBarRenderableDesc _desc = new DeepProfilerBarRenderableDesc();
    public DeepProfilerFrameGraphDesc frameGraphDesc = new DeepProfilerFrameGraphDesc();
    /// <summary>
    /// These initializers create new GameObjects each time a renderer is constructed, and so does
    /// the constructor.
    /// </summary>
    public RectTransform highlightBlockRect = new GameObject("HighlightBlock", typeof(RectTransform)).GetComponent<RectTransform>();
    public UILanguageText highlightBlockText;
    public GameObject entryHoverElement = new GameObject("EntryHover");

    public DeepProfilerBarRenderableDesc desc => _desc;

    public DeepProfilerBarRenderer() {
        var textGo = new GameObject("HighlightBlockText");
        textGo.AddComponent<Text>();
        highlightBlockText = textGo.AddComponent<UILanguageText>();
    }

    // Picks the entry of the current frame under the mouse time, on the threads in range; none outside the bars.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrawGUI() {
        // Cleared first, so that a miss, or a mouse outside the bars, leaves no pick from the
        // previous draw.
        desc.mousePickResult = null;
        if (!desc.barSectionMouseIn) return;
        var model = devices.model;
        var range = devices.device.threadRange;
        // Microseconds to ticks, e.g. a hover time of 1500 us at a freq of 10,000,000 ticks per
        // second gives 1500 / 1e6 * 1e7 = 15000 ticks.
        var time = desc.mouseHoverTime / 1000000 * model.freq;
        // Tasks are searched before talents, so a task under the mouse wins over the frame span,
        // which can cover the whole frame on row 0; the first match is returned.
        foreach (var func in model.funcMap[model.cur_model_frame_index].Values) {
            // Both ends are inclusive, so a time exactly on a task's start or end picks it.
            if (func.threadOrdinal >= range.min && func.threadOrdinal <= range.max && func.start <= time && time <= func.end) {
                desc.mousePickResult = func;
                return;
            }
        }
        foreach (var talent in model.talentsDataMap[model.cur_model_frame_index].Values) {
            if (talent.threadOrdinal >= range.min && talent.threadOrdinal <= range.max && talent.begin <= time && time <= talent.end) {
                desc.mousePickResult = talent;
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release() {
        // Drops the pick and hides the highlight block, its text and the hover element.
        desc.mousePickResult = null;
        highlightBlockRect.gameObject.SetActive(false);
        highlightBlockText.gameObject.SetActive(false);
        entryHoverElement.SetActive(false);
    }
}
