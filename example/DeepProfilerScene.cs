// The engine's part for the deep profiler: the objects and references its scene would hold, made in code.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Wires in code the object tree and references a scene would hold for the deep profiler window.
/// Program calls Build, then Awake and OnEnable on the returned window.
/// </summary>
public static class DeepProfilerScene
{
    /// <summary>
    /// Creates an object with a RectTransform, parents it, and places it by local offset and size.
    /// A position on screen comes from GetMouseInPos adding the localPosition of every parent up
    /// the chain, so x and y are relative to the parent. When T is RectTransform, the one the
    /// object was made with is returned instead of adding another.
    /// </summary>
    static T Make<T>(string name, Transform parent, float x, float y, float width, float height) where T : Component, new()
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.GetComponent<RectTransform>();
        // A null parent leaves the object at the root, as for the window and the two prefabs.
        rect.SetParent(parent);
        rect.localPosition = new Vector3(x, y, 0);
        rect.sizeDelta = new Vector2(width, height);
        return typeof(T) == typeof(RectTransform) ? rect as T : go.AddComponent<T>();
    }

    /// <summary>
    /// Texts default to 200 by 20 at the given offset.
    /// </summary>
    static Text MakeText(string name, Transform parent, float x = 0, float y = 0) => Make<Text>(name, parent, x, y, 200, 20);

    public static UIDeepProfiler Build()
    {
        // The root window is 1400 by 900, and every other part sits inside it except the prefabs.
        var window = Make<UIDeepProfiler>("UIDeepProfiler", null, 0, 0, 1400, 900);
        var root = window.transform;
        // Kept only in a local so the legend entry prefab can reference it below.
        var banner = Make<UIDeepProfilerTitleBanner>("TitleBanner", root, 0, 880, 1400, 20);

        // Placed at y 300, above the 300-high bottom panel.
        var barGraph = window.barGraph = Make<UIDeepProfilerBarGraph>("BarGraph", root, 0, 300, 1400, 580);
        // Offset 150 to the right to leave room for the 150-wide thread list; 150 + 1200 stays
        // within 1400.
        var bars = window.barsSection = Make<UIDeepProfilerBarsSection>("BarsSection", barGraph.transform, 150, 0, 1200, 540);
        // Program reads this cached rect for the mouse origin and the width used in zooming.
        bars.rectTrans = bars.GetComponent<RectTransform>();
        bars.barGraphRef = barGraph;
        bars.leftBgImage = Make<Image>("LeftBg", bars.transform, 0, 0, 0, 540);
        bars.rightBgImage = Make<Image>("RightBg", bars.transform, 0, 0, 0, 540);
        // End lines are 1 pixel wide and as tall as the bars.
        bars.prevEndLineImage = Make<Image>("PrevEndLine", bars.transform, 0, 0, 1, 540);
        bars.currentEndLineImage = Make<Image>("CurrentEndLine", bars.transform, 0, 0, 1, 540);
        bars.prevTickEndText = MakeText("PrevEndText", bars.transform);
        bars.currentTickEndText = MakeText("CurrentEndText", bars.transform);
        // Each image and text gets its own RectTransform cached beside it.
        bars.leftBgTrans = bars.leftBgImage.GetComponent<RectTransform>();
        bars.rightBgTrans = bars.rightBgImage.GetComponent<RectTransform>();
        bars.prevEndLineTrans = bars.prevEndLineImage.GetComponent<RectTransform>();
        bars.currentEndLineTrans = bars.currentEndLineImage.GetComponent<RectTransform>();
        bars.prevEndTextTrans = bars.prevTickEndText.GetComponent<RectTransform>();
        bars.currentEndTextTrans = bars.currentTickEndText.GetComponent<RectTransform>();
        bars.runningBgColor = new Color(0.2f, 0.3f, 0.2f);
        bars.pausedBgColor = new Color(0.3f, 0.2f, 0.2f);
        bars.runningLineColor = new Color(0, 1, 0);
        bars.pausedLineColor = new Color(1, 0, 0);

        // The bar graph and the bars section reference each other.
        barGraph.profiler = window;
        barGraph.barsSection = bars;
        barGraph.barSectionRect = bars.rectTrans;
        // Sits at y 540, just above the 540-high bars, with the same x and width so its scale
        // lines up with them.
        barGraph.timelineRuler = Make<UIDeepProfilerTimelineRuler>("TimelineRuler", barGraph.transform, 150, 540, 1200, 40);
        barGraph.timelineRuler.rectTrans = barGraph.timelineRuler.GetComponent<RectTransform>();
        // Program checks this rect's active state to see whether the tip is shown; hoverTipGo is
        // the text's own object.
        barGraph.hoverTipRect = Make<RectTransform>("HoverTip", bars.transform, 0, 0, 300, 20);
        barGraph.hoverTipText = MakeText("HoverTipText", barGraph.hoverTipRect);
        barGraph.hoverTipGo = barGraph.hoverTipText.gameObject;
        // At 1, the 1200-pixel bars span 1200 us; Program zooms by changing this until the frame
        // end lies between half and all of width * timeScale.
        barGraph.timeScale = 1; // microseconds per pixel
        barGraph.mouseWheelSens = 1;
        barGraph.horizontalSens = 1;

        // One instance is shared by the window and the bar graph, at x 0 left of the bars.
        var threadList = window.threadList = barGraph.threadList = Make<UIDeepProfilerThreadList>("ThreadList", barGraph.transform, 0, 0, 150, 540);
        threadList.rectTrans = threadList.GetComponent<RectTransform>();
        // The prefab has no parent, so it stays outside the window's tree as a template.
        var header = threadList.headerPrefab = Make<UIDeepProfilerThreadHeader>("ThreadHeader", null, 0, 0, 150, 24);
        header.threadListRef = threadList;
        header.rectTrans = header.GetComponent<RectTransform>();
        header.threadText = MakeText("ThreadText", header.transform);
        header.cpuText = MakeText("CpuText", header.transform);
        header.affinityMaskBtn = Make<UIButton>("AffinityMaskButton", header.transform, 0, 0, 100, 20);

        var bottom = window.bottomPanel = Make<UIDeepProfilerBottomPanel>("BottomPanel", root, 0, 0, 1400, 300);
        var infos = window.infos = bottom.infos = Make<UIDeepProfilerInfos>("Infos", bottom.transform, 0, 0, 1200, 300);
        infos.barGraphRef = barGraph;
        infos.rectTrans = infos.GetComponent<RectTransform>();
        infos.scrollContentRect = Make<RectTransform>("ScrollContent", infos.transform, 0, 0, 1200, 300);
        infos.legendGroupRect = Make<RectTransform>("LegendGroup", infos.scrollContentRect, 0, 0, 1200, 180);
        // Eight summary texts in two columns of four: i / 4 picks x 0 or 400 and i % 4 picks y
        // 280, 260, 240 or 220. For example, i = 5 gives x 400, y 260.
        infos.summaryTexts = new Text[8];
        for (int i = 0; i < 8; i++) infos.summaryTexts[i] = MakeText("SummaryText" + i, infos.transform, 400 * (i / 4), 280 - 20 * (i % 4));
        // A 380-wide root template like the header. Its button and background go on its own object
        // so they share its RectTransform.
        var entry = infos.legendEntryPrefab = Make<UIDeepProfilerLegendEntry>("LegendEntry", null, 0, 0, 380, 20);
        entry.titleBannerRef = banner;
        entry.barGraphRef = barGraph;
        entry.infosRef = infos;
        entry.rectTrans = entry.GetComponent<RectTransform>();
        entry.hoverBtn = entry.gameObject.AddComponent<UIButton>();
        entry.bgImage = entry.gameObject.AddComponent<Image>();
        // The swatch is 20 wide at x 0, so the name starts at 24, just past it; the cost is at
        // 240.
        entry.colorImage = Make<Image>("Color", entry.transform, 0, 0, 20, 20);
        entry.nameText = MakeText("NameText", entry.transform, 24);
        // UILanguageText looks up the Text on its own object, so it must sit beside the name's
        // Text.
        entry.nameText.gameObject.AddComponent<UILanguageText>();
        entry.timeCostText = MakeText("TimeCostText", entry.transform, 240);

        // At x 1200, right of the 1200-wide infos, and 200 wide, so the panel fills 1400.
        var settings = window.settings = bottom.settings = Make<UIDeepProfilerSettings>("Settings", bottom.transform, 1200, 0, 200, 300);
        settings.infosRef = infos;
        settings.pausedBg = Make<Image>("PausedBg", settings.transform, 0, 0, 200, 300);
        // Both icons share one spot at y 280.
        settings.pausedIcon = Make<Image>("PausedIcon", settings.transform, 0, 280, 20, 20);
        settings.runningIcon = Make<Image>("RunningIcon", settings.transform, 0, 280, 20, 20);
        settings.gameStatusText = MakeText("GameStatusText", settings.transform, 24, 280);
        settings.gameStatusBtn = Make<UIButton>("GameStatusButton", settings.transform, 0, 280, 200, 20);
        settings.aveRefreshBtn = Make<UIButton>("AveRefreshButton", settings.transform, 0, 240, 200, 20);
        settings.aveComboBox = Make<UIComboBox>("AveComboBox", settings.transform, 0, 220, 200, 20);
        settings.timecostComboBox = Make<UIComboBox>("TimecostComboBox", settings.transform, 0, 200, 200, 20);
        // the listeners the scene's inspector would hold
        settings.gameStatusBtn.onClick = settings.OnGameStatusButtonClick;
        settings.aveRefreshBtn.onClick = settings.OnAveRefreshButtonClick;
        settings.aveComboBox.onItemIndexChange = settings.OnAveComboBoxItemIndexChange;
        settings.timecostComboBox.onItemIndexChange = settings.OnTimecostComboBoxItemIndexChange;
        return window;
    }
}
