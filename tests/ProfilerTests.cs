/*
 * Opens a ProfilerWindow over frames run by the thread system and drives its panels by setting the
 * static Input state (mouse position, wheel, buttons, axes, held keys), then calling
 * window.LateUpdate. The bar graph is checked for zoom and pan limits and for picking the entry or
 * frame under the mouse, and the bars section for its frame lines. Infos is checked for its sums
 * and averages, the legend for its texts and hover, Settings for its combo boxes, and the thread
 * headers for their rows. The last test walks the window through disable and destroy. Input is
 * static, so each test sets the values it relies on.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class ProfilerTests
{
    [Fact]
    public void BarGraphZoomsWithTheWheelAndPansByDragging()
    {
        using var p = new ProfilerWindow();
        var g = p.barGraph;
        // Puts the mouse on the bars' left edge, one pixel above their bottom, so the graph takes
        // the input.
        Input.mousePosition = new Vector3(p.bars.x, p.bars.y + 1, 0);
        Input.mouseScrollDelta = new Vector2(0, 1);
        p.window.LateUpdate();
        // One notch of the wheel up zooms in to a time scale of 0.8.
        Assert.Equal(0.8, g.timeScale, 6);
        Input.mouseScrollDelta = new Vector2(0, 0);

        Input.mouseButtonsDown.Add(0);
        Input.axes["Mouse X"] = -100;
        p.window.LateUpdate();
        // 80 = 100 pixels × 0.8, the scale just set, so dragging to the left moves the view later
        // in time.
        Assert.Equal(80, g.timeStart, 3);
        Assert.Equal(80, g.barRenderer.desc.timeStart, 3);
        // The renderer's view is expected to end at 80 + 1200 × 0.8 = 1040.
        Assert.Equal(80 + 1200 * 0.8, g.barRenderer.desc.timeEnd, 3);
        Assert.Equal(0.8, g.barRenderer.desc.timeScale, 6);
        // The thread range ends at 1, the last of the two threads (main and one worker) that the
        // headers test lists.
        Assert.Equal(1, p.window.profiler._render_device_agent.device.threadRange.max);
    }

    [Fact]
    public void BarGraphKeepsZoomWithinLimitsAndNeverPansBeforeZero()
    {
        Assert.Equal(UIDeepProfilerBarGraph.kMinTimeScale, DeepProfilerUtil.EaseInOutQuad(0), 6);
        Assert.Equal(UIDeepProfilerBarGraph.kMaxTimeScale, DeepProfilerUtil.EaseInOutQuad(1), 6);
        // ReverseEaseInOutQuad undoes EaseInOutQuad: 0.3 comes back as 0.3 to four digits.
        Assert.Equal(0.3f, DeepProfilerUtil.ReverseEaseInOutQuad(DeepProfilerUtil.EaseInOutQuad(0.3f)), 4);

        using var p = new ProfilerWindow();
        var g = p.barGraph;
        Input.mousePosition = new Vector3(p.bars.x + 10, p.bars.y + 1, 0);
        Input.mouseScrollDelta = new Vector2(0, 4);
        for (int i = 0; i < 50; i++) p.window.LateUpdate();
        // Fifty large zoom-in steps must stop at the minimum scale rather than pass it.
        Assert.Equal(UIDeepProfilerBarGraph.kMinTimeScale, g.timeScale);
        Input.mouseScrollDelta = new Vector2(0, -4);
        for (int i = 0; i < 80; i++) p.window.LateUpdate();
        Assert.Equal(UIDeepProfilerBarGraph.kMaxTimeScale, g.timeScale);
        // Zooming out around the mouse must not push the start of the view below zero.
        Assert.True(g.timeStart >= 0);
        Input.mouseScrollDelta = new Vector2(0, 0);

        g.timeStart = 0;
        Input.mouseButtonsDown.Add(0);
        Input.axes["Mouse X"] = 100; // dragging towards the past
        p.window.LateUpdate();
        // From zero, a drag to the right would reach before the first time, so the start stays
        // clamped at 0.
        Assert.Equal(0, g.timeStart);
        Input.axes.Clear();
        Input.keysHeld.Add(KeyCode.LeftArrow);
        p.window.LateUpdate();
        Assert.Equal(0, g.timeStart);
        Input.keysHeld.Clear();
        Input.mouseScrollDelta = new Vector2(5, 0); // horizontal wheel towards the past
        p.window.LateUpdate();
        Assert.Equal(0, g.timeStart);
        Input.mouseScrollDelta = new Vector2(-5, 0);
        p.window.LateUpdate();
        // The opposite wheel direction moves the view later in time.
        Assert.True(g.timeStart > 0);
        Input.keysHeld.Add(KeyCode.UpArrow);
        var scale = g.timeScale;
        p.window.LateUpdate();
        // UpArrow zooms in, which lowers the scale.
        Assert.True(g.timeScale < scale);

        // no input reaches the graph with the mouse outside the bars
        Input.mousePosition = new Vector3(p.bars.x - 10, p.bars.y - 10, 0);
        // UpArrow is still held here too, so both keys are down, and with the mouse outside the
        // bars neither may change the view.
        Input.keysHeld.Add(KeyCode.RightArrow);
        var (start, scale2) = (g.timeStart, g.timeScale);
        p.window.LateUpdate();
        Assert.Equal((start, scale2), (g.timeStart, g.timeScale));
    }

    [Fact]
    public void BarGraphPicksTheEntryUnderTheMouse()
    {
        using var p = new ProfilerWindow();
        var g = p.barGraph;
        // At a scale of 100, time is converted to pixels by dividing p.Us of a time by 100, as the
        // bars-section test uses.
        g.timeScale = 100;
        // The Logic function of the model's current frame, picked by name.
        var logic = p.model.funcMap[p.model.cur_model_frame_index].Values.First(f => f.name == "Logic");
        g.barRenderer.highlightBlockRect.sizeDelta = new Vector2(0, 16);
        g.barRenderer.highlightBlockRect.localPosition = new Vector3(0, -40, 0);
        // Hovers over the middle of Logic's span, a point that no other entry in that frame is
        // expected to cover.
        p.Hover(p.Us((logic.start + logic.end) / 2));
        Assert.Equal(16, g.barRenderer.highlightBlockRect.sizeDelta.y); // the block keeps its height
        Assert.Same(logic, g.highlightEntry);
        // The cost varies from run to run, so only the fixed start of the tip is compared.
        Assert.StartsWith("Name: Logic, BlockIndex: 1, TimeCost: ", g.hoverTipText.text);
        Assert.True(g.hoverTipRect.gameObject.activeSelf);
        Assert.True(g.barRenderer.highlightBlockRect.gameObject.activeSelf);
        // The highlight block's label carries the name of the entry that was picked.
        Assert.Equal("Logic", g.barRenderer.highlightBlockText.GetComponent<UnityEngine.UI.Text>().text);
    }

    [Fact]
    public void BarGraphPicksTheFrameBetweenTasksAndNothingOutside()
    {
        using var p = new ProfilerWindow();
        var g = p.barGraph;
        g.timeScale = 100;
        // Single makes the test fail unless the current model frame has exactly one frame entry.
        var frame = p.model.talentsDataMap[p.model.cur_model_frame_index].Values.Single();
        var funcs = p.model.funcMap[p.model.cur_model_frame_index].Values;
        g.barRenderer.highlightBlockRect.sizeDelta = new Vector2(0, 16);
        g.barRenderer.highlightBlockRect.localPosition = new Vector3(0, -40, 0);
        // Halfway between the frame's begin and its first task lies inside the frame but on no
        // task, so the frame itself is picked.
        p.Hover(p.Us((frame.begin + funcs.Min(f => f.start)) / 2)); // before the first task
        Assert.Same(frame, g.barRenderer.desc.mousePickResult);
        // A frame's tip names it by the frame counter and carries no TimeCost part.
        Assert.Equal($"Name: Frame {p.frames.tm.frameCounter}, BlockIndex: {frame.entryIndex}", g.hoverTipText.text);
        Assert.Equal(frame.name, g.barRenderer.highlightBlockText.GetComponent<UnityEngine.UI.Text>().text);
        Assert.Equal(16, g.barRenderer.highlightBlockRect.sizeDelta.y); // the block keeps its height

        // A point past the frame's end covers no entry, so nothing is picked and the tip and the
        // highlight block are hidden.
        p.Hover(p.Us(frame.end) + 1000); // after the frame: nothing there
        Assert.Null(g.barRenderer.desc.mousePickResult);
        Assert.False(g.hoverTipRect.gameObject.activeSelf);
        Assert.False(g.barRenderer.highlightBlockRect.gameObject.activeSelf);

        Input.mousePosition = new Vector3(p.bars.x - 10, p.bars.y + 1, 0); // outside the bars
        p.window.LateUpdate();
        p.window.LateUpdate();
        // After two updates outside the bars, the earlier pick is gone and the tip stays hidden.
        Assert.Null(g.barRenderer.desc.mousePickResult);
        Assert.False(g.hoverTipRect.gameObject.activeSelf);
    }

    [Fact]
    public void BarsSectionPlacesFrameLinesAndHidesThemOutOfView()
    {
        using var p = new ProfilerWindow();
        var s = p.window.barsSection;
        p.barGraph.timeScale = 100;
        // One update at a scale of 100 records the current frame's start and end in the section.
        p.window.LateUpdate();
        Assert.Equal(p.model.current_start_frame_event_time, s._record_current_start);
        Assert.Equal(p.model.current_end_frame_event_time, p.barGraph.barRenderer.desc.current_end_frame_event_time);
        Assert.True(s.prevEndLineImage.enabled && s.leftBgImage.enabled && s.currentEndLineImage.enabled);
        // A line's x is its time after the frame's start, divided by the scale: p.Us(prevEnd -
        // currentStart) / 100.
        Assert.Equal((float)(p.Us(s._record_prev_end - s._record_current_start) / 100), s.prevEndLineTrans.localPosition.x, 3);
        Assert.Equal((float)(p.Us(s._record_current_end - s._record_current_start) / 100), s.currentEndLineTrans.localPosition.x, 3); // the frame's length after its start
        // The right background starts where the current frame's end line is.
        Assert.Equal(s.currentEndLineTrans.localPosition.x, s.rightBgTrans.localPosition.x);

        // Moves the view's start 1300 × 100 before the frame's start, so the frame begins 1300
        // pixels right of the view's left edge, past the section.
        p.barGraph.timeStart = p.Us(p.model.current_start_frame_event_time) - 1300 * 100; // the frame right of the view
        p.window.LateUpdate();
        Assert.False(s.prevEndLineImage.enabled || s.leftBgImage.enabled || s.currentEndLineImage.enabled || s.prevTickEndText.enabled);
        // The hidden end line is expected to sit at the section's right edge, its width.
        Assert.Equal(s.rectTrans.rect.width, s.currentEndLineTrans.localPosition.x);
    }

    [Fact]
    public void InfosSumCostsPerEntryTypeOnEachNewFrame()
    {
        // The argument 14 gives the number of updates; the FPS check below names the 14th.
        using var p = new ProfilerWindow(14);
        var infos = p.window.infos;
        // the window of frames sums every frame since the window opened
        var sum = p.model.funcMap.Take(p.model.cur_model_frame_index + 1).SelectMany(frame => frame.Values).Sum(f => (float)((f.end - f.start) * p.model.invFreq * 1e6));
        Assert.Equal(sum, infos.timeCostsTotalFrame[(int)DPEntryType.FUNC], 3);
        Assert.Equal(sum, infos.timeCostsTotalFrame[(int)DPEntryType.ALL_THREADS_EXECUTION], 3);
        Assert.Equal(sum, infos.timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION], 3);
        // The total is divided by the 300-frame window even when fewer frames have run: a 3000 µs
        // total gives 10 µs.
        Assert.Equal(sum / 300, infos.timeCostsTotalAve[(int)DPEntryType.FUNC], 3);
        // The legend prints that average in ms to three decimals before the " (" part: 10 µs shows
        // as "0.010 ms".
        Assert.Equal($"{sum / 300 / 1000:F3} ms", infos.legendEnties[(int)DPEntryType.FUNC].timeCostText.text.Split(" (")[0]);
        var frameMs = (p.model.current_end_frame_event_time - p.model.current_start_frame_event_time) * p.model.invFreq * 1000;
        // The FPS entry shows the current frame's length, its ticks × invFreq × 1000, in ms.
        Assert.StartsWith($"{frameMs:F3} ms", infos.legendEnties[(int)DPEntryType.FPS_FRAME_COST].timeCostText.text); // the 14th update
        Assert.Equal("Ave(300 Frame)", infos.summaryTexts[0].text);
        Assert.Equal("Ave(in micro second)", infos.summaryTexts[3].text);
        Assert.Matches(@"^Running Time  \d+\.\d{6} s$", infos.summaryTexts[5].text);
        // Rows 4, 6 and 7 each read as a label, a time in seconds and a percentage, both with six
        // decimals.
        foreach (var i in new[] { 4, 6, 7 }) Assert.Matches(@"^[A-Za-z ]+ \d+\.\d{6}s +/ \d+\.\d{6}%$", infos.summaryTexts[i].text);

        var entry = infos.legendEnties[0].type;
        entry.highlight = true;
        infos.highlightLegend = entry;
        infos.CancelEntriesHighlight();
        Assert.False(entry.highlight);
        // Cancelling clears both the entry's own flag and the panel's reference to it.
        Assert.Null(infos.highlightLegend);

        // the processors' running time of a frame, in us: the whole, and per processor
        p.frames.onTask = (taskIndex, ordinal) => { for (var sw = System.Diagnostics.Stopwatch.StartNew(); taskIndex == 3 && ordinal == 0 && sw.ElapsedMilliseconds < 50;) { } };
        p.Frame();
        const int kernel = (int)DPEntryType.KERNELSPACE_OVERAHEAD;
        // The expected range is 10 ms to 1 s, in microseconds.
        Assert.InRange(infos.timeCostsSummaryFrame[kernel], 10000, 1e6);
        // The maximum is expected to equal the frame's total split evenly over the processors in
        // cpu_time_time, to within 1 µs.
        Assert.Equal(infos.timeCostsSummaryFrame[kernel] / p.model.cpu_time_time.Length, infos.timeCostsMaxFrame[kernel], 1.0);
    }

    [Fact]
    public void LegendEntryShowsItsTypeColourCostAndHover()
    {
        using var p = new ProfilerWindow();
        var func = p.window.infos.legendEnties[(int)DPEntryType.FUNC];
        var ratio = p.window.infos.legendEnties[(int)DPEntryType.PROFILER_FRAME_PERCENT];
        // The name text is "Name." followed by the entry type's name.
        Assert.Equal("Name.FUNC", func.nameText.text);
        Assert.Equal(func.color, func.colorImage.color);
        Assert.NotEqual(func.color, ratio.color);

        func.RefreshTimeCostText(0);
        // A zero cost prints with one decimal, for the time and for the percentage.
        Assert.Equal("0.0 ms (0.0%)", func.timeCostText.text);
        func.titleBannerRef.profilerThresholdMs = 10;
        func.RefreshTimeCostText(2.5f);
        // Against a 10 ms threshold, 2.5 ms is 25%, so it shows as "2.500 ms (25%)".
        Assert.Equal("2.500 ms (25%)", func.timeCostText.text);
        ratio.RefreshTimeCostText(0.25f);
        Assert.Equal("25.000%", ratio.timeCostText.text);
        ratio.RefreshTimeCostText(3f);
        // The ratio entry prints 0.25 as the percentage 25.000%, but 3 plainly as 3.000.
        Assert.Equal("3.000", ratio.timeCostText.text);

        // With the stub's rect, a pivot of (1, 1) gives (-width, -height, width, height) around
        // the position.
        func.rectTrans.pivot = new Vector2(1, 1); // the rect lies left of and below its position
        float x = 0, y = 0;
        // Adds up localPosition from the entry up through its parents to get the rect's corner in
        // screen terms.
        for (Transform t = func.rectTrans; t != null; t = t.parent) { x += t.localPosition.x; y += t.localPosition.y; }
        // A point 5 pixels left of and below that corner lies inside the entry's rect.
        Input.mousePosition = new Vector3(x - 5, y - 5, 0);
        p.window.LateUpdate();
        Assert.True(func.type.highlight);
        Assert.Same(func.type, p.window.infos.hoverLegend);
        // Only the hovered entry's type is highlighted.
        Assert.False(ratio.type.highlight);

        func.SetHighlight(true);
        Assert.Same(func.type, p.window.infos.highlightLegend);
        func.SetHighlight(false);
        // Turning the highlight off clears the panel's reference to the entry.
        Assert.Null(p.window.infos.highlightLegend);
    }

    [Fact]
    public void SettingsShowTheGameStatusAndFeedInfos()
    {
        using var p = new ProfilerWindow();
        var settings = p.window.settings;
        var infos = p.window.infos;
        // With frames running, the game is reported as running: its icon shows and the paused icon
        // is hidden.
        Assert.Equal("Running", settings.gameStatusText.text);
        Assert.True(settings.runningIcon.enabled);
        Assert.False(settings.pausedIcon.enabled);

        settings.aveComboBox.itemIndex = 2;
        // Item 2 of the average combo box picks a window of 1800 frames.
        Assert.Equal(1800, infos.aveFrame);
        Assert.Equal("Ave(1800 Frame)", infos.summaryTexts[0].text);
        settings.timecostComboBox.itemIndex = 1;
        Assert.Equal(0, infos.timeCostsMode);
        p.window.LateUpdate();
        // Item 1 of the cost combo box sets mode 0, and an update must not reset it.
        Assert.Equal(0, infos.timeCostsMode); // the mode chosen stays

        infos.legendEnties[(int)DPEntryType.FUNC].timeCostText.text = "stale";
        settings.aveRefreshBtn.OnPointerClick();
        // The refresh button rewrites the legend texts at once.
        Assert.NotEqual("stale", infos.legendEnties[(int)DPEntryType.FUNC].timeCostText.text);
        const int func = (int)DPEntryType.FUNC; // averaged over the window of 1800 frames
        // The averages are the frame sums divided by 1800, while the maximum is taken over as it
        // is, without dividing.
        Assert.Equal(infos.timeCostsTotalFrame[func] / 1800, infos.timeCostsTotalAve[func], 5);
        Assert.Equal(infos.timeCostsSummaryFrame[func] / 1800, infos.timeCostsSummaryAve[func], 5);
        Assert.Equal(infos.timeCostsMaxFrame[func], infos.timeCostsMaxAve[func]);
    }

    [Fact]
    public void GameStatusIsPausedWhenNoFramesRun()
    {
        // No frames run and the frame system is not running, so the status must read Paused.
        using var p = new ProfilerWindow(0, running: false);
        Assert.Equal("Paused", p.window.settings.gameStatusText.text);
        Assert.True(p.window.settings.pausedBg.enabled);
    }

    [Fact]
    public void ThreadHeadersLayARowPerThread()
    {
        using var p = new ProfilerWindow();
        var headers = p.window.threadList.headers;
        // One row for the main thread and one for the single worker.
        Assert.Equal(2, headers.Count);
        Assert.Equal("Name Main Thread", headers[0].threadText.text);
        Assert.Equal("Running", headers[0].cpuText.text);
        Assert.Equal("Name Worker 1", headers[1].threadText.text);
        Assert.Equal("Sleeping", headers[1].cpuText.text); // blocked at the frame barrier
        Assert.Equal("Mask 0xffffffff", headers[1].affinityMaskBtn.text);
        // The rows are 24 high; new Vector2(-150, 24).y is just 24.
        Assert.Equal(new Vector2(-150, 24).y, headers[0].rectTrans.sizeDelta.y);
        // Each row is laid out 24 below the one before it.
        Assert.Equal(headers[0].rectTrans.localPosition.y - 24, headers[1].rectTrans.localPosition.y);
        // Each row has its own Text, not one shared with the template row.
        Assert.NotSame(headers[0].threadText, headers[1].threadText);
    }

    [Fact]
    public void WindowDrivesEveryPanelThroughItsLifecycle()
    {
        // No using here: the test checks the window after OnDestroy and disposes the frames itself
        // at the end.
        var p = new ProfilerWindow();
        var renderer = p.barGraph.barRenderer;
        p.barGraph.timeScale = 100;
        // Hovers over the start of the current frame's first function so the highlight block is
        // shown before the window closes.
        p.Hover(p.Us(p.model.funcMap[p.model.cur_model_frame_index][0].start));
        Assert.True(renderer.highlightBlockRect.gameObject.activeSelf);
        var panels = new ManualBehaviour[] { p.barGraph, p.window.barsSection, p.window.bottomPanel, p.window.infos, p.window.settings };
        Assert.Same(p.window.infos, p.window.bottomPanel.infos);
        Assert.Same(p.window.settings, p.window.bottomPanel.settings);
        Assert.All(panels, panel => Assert.True(panel.created && panel.inited && panel.active));
        Assert.Same(p.barGraph, p.barGraph.barRenderer.barGraph);
        // Disabling the window deactivates every panel, hides the highlight block and turns off
        // performance sampling.
        p.window.OnDisable();
        Assert.All(panels, panel => Assert.False(panel.active));
        Assert.False(renderer.highlightBlockRect.gameObject.activeSelf); // released on close
        Assert.False(p.frames.tm.samplePerformanceCounters);
        p.window.OnDestroy();
        // Destroying the window marks each panel as neither created nor inited.
        Assert.All(panels, panel => Assert.False(panel.created || panel.inited));
        p.window.infos.legendEnties[0].timeCostText.text = "after close";
        ManualBehaviour.DispatchEvent(EUIEvent.UIDPEntriesInModel); // Infos no longer listens
        Assert.Equal("after close", p.window.infos.legendEnties[0].timeCostText.text);
        // Quits the thread system last, once the window no longer uses it.
        p.frames.Dispose();
    }
}
