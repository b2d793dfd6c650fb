/*
 * Builds one header per thread row, with the main thread at ordinal 0 and the enabled workers
 * after it, stacked downward and reused across calls. Each update marks a worker's header busy or
 * waiting from its thread state.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

// A header per thread: the main thread, then each enabled worker.
public class UIDeepProfilerThreadList : MonoBehaviour {
    [SerializeField] public UIDeepProfilerThreadHeader headerPrefab;
    [SerializeField] public RectTransform rectTrans;

    public List<UIDeepProfilerThreadHeader> headers = new List<UIDeepProfilerThreadHeader>();
    public ThreadManager threadManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(ThreadManager threadManager) {
        this.threadManager = threadManager;
        float beginPos = rectTrans.rect.height;
        for (int ordinal = 0; ordinal <= threadManager.enabledWorkerThreadCount; ordinal++) {
            // Headers are only ever added: if fewer workers are enabled than before, the extra
            // headers stay and _Update still visits them.
            if (headers.Count <= ordinal) {
                headers.Add(Instantiate(headerPrefab));
                headers[ordinal].transform.SetParent(rectTrans);
            }
            var header = headers[ordinal];
            var threadIndex = ordinal == 0 ? 0 : threadManager.workerThreads[ordinal - 1].threadIndex;
            header.SetData(threadIndex, new GameData { name = ordinal == 0 ? "Main Thread" : $"Worker {threadIndex}" }, null);
            header.threadManager = threadManager;
            // Each header moves the next position down by what its SetTrans returns, starting from
            // the rect's height.
            beginPos -= header.SetTrans(beginPos, 1);
        }
    }

    // A worker blocked at a barrier sleeps; the main thread runs the window.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Update() {
        foreach (var header in headers) {
            // The main thread's row, and a worker without a thread object, always get state 0.
            var thread = header.threadIndex == 0 ? null : threadManager.GetWorkerThread(header.threadIndex).thread;
            header.gameData.state = thread != null && (thread.ThreadState & ThreadState.WaitSleepJoin) != 0 ? 1 : 0;
            header._Update();
        }
    }
}
