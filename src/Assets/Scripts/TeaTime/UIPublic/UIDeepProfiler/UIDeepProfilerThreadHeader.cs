/*
 * Drives one thread's header row in the profiler: SetData stores the thread's index, data and
 * controller, SetTrans sizes and places the row, and _Update rewrites the labels. _Update reads
 * gameData, so SetData must run first.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerThreadHeader : MonoBehaviour {
    [SerializeField] public UIDeepProfilerThreadList threadListRef;
    [SerializeField] public RectTransform rectTrans;
    [SerializeField] public Text threadText;
    [SerializeField] public Text cpuText;
    [SerializeField] public Color cpuRunningColor;
    [SerializeField] public Color cpuIdleColor;
    [SerializeField] public UIButton affinityMaskBtn;

    public int threadIndex;
    public GameData gameData;
    public GameThreadController threadController;
    public ThreadManager threadManager;

    #region Methods
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(int _threadIndex, GameData _gameData, GameThreadController _threadController) {
        threadIndex = _threadIndex;
        gameData = _gameData;
        threadController = _threadController;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SetTrans(float _beginPos, int _maxLevel) {
        // Each nesting level adds one bar plus its gap on top of a 6-unit base, so a maxLevel of 0
        // gives a height of 6.
        var height = (6 + _maxLevel * (DeepProfilerBarRenderer.kTalentBarHeight + DeepProfilerBarRenderer.kTalentBarGapHeight));
        rectTrans.sizeDelta = new Vector2(-150, height);
        // Moves down by half the height, turning the top edge passed in into the row's centre, the
        // point that localPosition places when the pivot sits at mid-height.
        _beginPos -= rectTrans.sizeDelta.y * 0.5f;
        rectTrans.localPosition = new Vector3(75, _beginPos, 0);
        // The height is truncated to an int for the caller, which can use it to place the next
        // row.
        return (int)height;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Update() {
        threadText.text = $"Name {gameData.name}";
        // A state of 0 shows Running; any other value shows Sleeping.
        cpuText.text = $"{((gameData.state == 0) ? "Running" : "Sleeping")}";
        // The mask label is a fixed string, not read from the thread.
        affinityMaskBtn.text = "Mask 0xffffffff";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAffinityMaskButtonClick(int data) { }
    #endregion
}
