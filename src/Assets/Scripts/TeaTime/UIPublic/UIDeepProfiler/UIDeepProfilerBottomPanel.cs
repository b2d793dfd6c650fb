/*
 * Holds references to the profiler's info and settings views and overrides each lifecycle hook of
 * its base with an empty body, so creating, opening, closing, event registration and late update
 * add no work here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerBottomPanel : ManualBehaviour {
    public UIDeepProfilerInfos infos;
    public UIDeepProfilerSettings settings;

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnCreate() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnDestroy() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool _OnInit() {
        // Initialisation has nothing to set up, so it reports success unconditionally.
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
}
