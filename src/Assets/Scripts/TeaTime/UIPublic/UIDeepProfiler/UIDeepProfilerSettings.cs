/*
 * Shows whether the game is paused or running and fills the averaging-window and time-cost combo
 * boxes. The selections from those boxes are passed on to UIDeepProfilerInfos. Both the status and
 * the combo boxes are set up once in _OnInit, and the refresh button triggers a full
 * Infos.Refresh.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerSettings : ManualBehaviour {
    [SerializeField] public UIDeepProfilerInfos infosRef;
    [SerializeField] public Image pausedBg;
    [SerializeField] public Image pausedIcon;
    [SerializeField] public Image runningIcon;
    [SerializeField] public Text gameStatusText;
    [SerializeField] public Text strategyLabel1;
    [SerializeField] public Text strategyLabel2;
    [SerializeField] public Text strategyLabel3;
    [SerializeField] public Text strategyLabel4;
    [SerializeField] public UIButton gameStatusBtn;
    [SerializeField] public UIButton aveRefreshBtn;
    [SerializeField] public UIComboBox aveComboBox;
    [SerializeField] public UIComboBox timecostComboBox;
    [SerializeField] public UIComboBox strategyComboBox1;
    [SerializeField] public UIComboBox strategyComboBox2;
    [SerializeField] public UIComboBox strategyComboBox3;
    [SerializeField] public UIComboBox strategyComboBox4;
    [SerializeField] public RectTransform strategyComboBoxRect1;
    [SerializeField] public RectTransform strategyComboBoxRect2;
    [SerializeField] public RectTransform strategyComboBoxRect3;
    [SerializeField] public RectTransform strategyComboBoxRect4;
    [SerializeField] public RectTransform strategyLabelRect1;
    [SerializeField] public RectTransform strategyLabelRect2;
    [SerializeField] public RectTransform strategyLabelRect3;
    [SerializeField] public RectTransform strategyLabelRect4;

    public GameThreadController threadController;
    public CpuTopology cpuTopology;
    public bool isHybrid;
    // 主线程绑核和worker线程绑核的可选策略，在其他平台和高性能分支分别评估
    public System.Array mainStrategyArray;
    public System.Array workerStrategyArray;
    public System.Array mainStrategyHybridArray;
    public System.Array workerStrategyHybridArray;

    public bool event_lock;
    public bool enableCustom;

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnCreate() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnDestroy() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool _OnInit() {
        RefreshGameStatus();
        ValueToComboBox();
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
    }
    #endregion

    #region Method
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshGameStatus() {
        var gameState = infosRef.barGraphRef.profiler.profiler.gamestate_status;
        // A status of 0 shows the paused background and icon, and 1 shows the running icon. Any
        // nonzero status reads "Running".
        pausedBg.enabled = gameState == 0;
        pausedIcon.enabled = gameState == 0;
        runningIcon.enabled = gameState == 1;
        gameStatusText.text = (gameState == 0) ? "Paused" : "Running";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ValueToComboBox() {
        // Item values are frame counts, passed to Infos.OnSetWindowSize as the averaging window.
        aveComboBox.items.Clear();
        aveComboBox.items.Add(new UIComboBox.Item(300, "300 Frame"));
        aveComboBox.items.Add(new UIComboBox.Item(600, "600 Frame"));
        aveComboBox.items.Add(new UIComboBox.Item(1800, "1800 Frame"));
        aveComboBox.items.Add(new UIComboBox.Item(9000, "9000 Frame"));
        aveComboBox.RefreshItems();
        
        timecostComboBox.items.Clear();
        timecostComboBox.items.Add(new UIComboBox.Item(-1, "100ns")); // 0   Summary
        timecostComboBox.items.Add(new UIComboBox.Item(0, "10us"));   // 1   Max single cost
        // Adds values 1 through 7, each labelled with 10 to that power in microseconds, after the
        // -1 and 0 entries above.
        for (int i = 1; i <= 7; i++) {
            timecostComboBox.items.Add(new UIComboBox.Item(i, $"{Mathf.Pow(10, i)}us"));
        }
        timecostComboBox.RefreshItems();
        
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameStatusButtonClick(int data) {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAveRefreshButtonClick(int data) {
        // Rebuilds the frame sums and averages in Infos.
        infosRef.Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAveComboBoxItemIndexChange() {
        // The selected item's value, such as 600, becomes both the averaging window and the window
        // label text.
        infosRef.OnSetWindowSize(aveComboBox.items[aveComboBox.itemIndex].value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTimecostComboBoxItemIndexChange() {
        // The selected value, from -1 to 7, becomes Infos.timeCostsMode.
        infosRef.timeCostsMode = timecostComboBox.items[timecostComboBox.itemIndex].value;
    }
    #endregion
}
