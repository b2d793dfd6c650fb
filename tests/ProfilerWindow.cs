using System;
using UnityEngine;

// The deep profiler window opened on running frames, as the engine drives it.
public sealed class ProfilerWindow : IDisposable
{
    /// <summary>
    /// Field initializers run in order, so the thread system is started before the scene is built.
    /// </summary>
    public readonly Frames frames = new Frames(1);
    public readonly UIDeepProfiler window = DeepProfilerScene.Build();
    public UIDeepProfilerBarGraph barGraph => window.barGraph;
    public DeepProfilerModel model => window.profiler;
    public Vector2 bars => window.barsSection.rectTrans.GetMouseInPos();

    // running: the game runs a frame before the window opens
    public ProfilerWindow(int frameCount = 3, bool running = true)
    {
        if (running) frames.Run(1);
        // Input is static and shared by all tests, so it is reset here; (-1, -1) is outside the
        // bars.
        Input.mousePosition = new Vector3(-1, -1, 0);
        Input.mouseScrollDelta = new Vector2(0, 0);
        Input.keysHeld.Clear();
        Input.mouseButtonsDown.Clear();
        Input.axes.Clear();
        window.Awake();
        window.OnEnable();
        for (int i = 0; i < frameCount; i++) Frame();
    }

    // A game frame, then the window's late update
    public void Frame()
    {
        frames.tm.ProcessFrame(frames.tm.frameCounter + 1);
        window.LateUpdate();
    }

    // The mouse at a time (us) on the bars; the bars pick as they draw, the next update shows it
    public void Hover(double timeUs)
    {
        // The pixel is (time - timeStart) / timeScale; for example, 500 us with start 0 and scale
        // 100 gives 5 pixels.
        Input.mousePosition = new Vector3(bars.x + (float)((timeUs - barGraph.timeStart) / barGraph.timeScale), bars.y + 1, 0);
        window.LateUpdate();
        window.LateUpdate();
    }

    /// <summary>
    /// For example, 5000 ticks at 10 MHz is 500 us.
    /// </summary>
    public double Us(long ticks) => (double)ticks / window.freq * 1e6;

    public void Dispose()
    {
        // The window is closed before the threads quit.
        window.OnDisable();
        window.OnDestroy();
        frames.Dispose();
    }
}
