using UnityEngine;

public class UIDeepProfilerTitleBanner : MonoBehaviour {
    // a frame's budget: legend costs show as a share of it
    public float profilerThresholdMs = 16.667f;
}
