using UnityEngine;

public class UIDeepProfilerTimelineRuler : MonoBehaviour {
    [SerializeField] public RectTransform rectTrans;

    public bool mouseIn => rectTrans.GetMouseIn();
    // the thread rows in view: the main thread and every enabled worker
    public int firstVisitThreadIndex => 0;
    public int lastVisitThreadIndex => TaskManager.instance.threadManager.enabledWorkerThreadCount;
}
