/*
 * Runs a panel through create, init, open and close by hand, with each step guarded by a flag so
 * that repeated calls do nothing. Teardown goes in reverse: _Destroy frees, _Free closes and
 * _Close unregisters. Subclasses fill in the virtual _On hooks. One static table of multicast
 * handlers, shared by every panel, routes each UI event from DispatchEvent to its registered
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EUIEvent {
    UIDPEntriesInModel, // the deep profiler's model holds a new frame's entries
}

// A UI panel whose lifecycle its owner drives by hand: create, init, open, late update, close, free, destroy.
public class ManualBehaviour : MonoBehaviour {
    public bool created;
    public bool inited;
    public bool active;

    /// <summary>
    /// One table serves all instances, so a handler stays registered after its panel is gone unless
    /// it is removed.
    /// </summary>
    static readonly Dictionary<EUIEvent, Action> s_eventHandlers = new Dictionary<EUIEvent, Action>();

    #region 生命周期
    public virtual void _OnCreate() { }
    public virtual void _OnDestroy() { }
    public virtual bool _OnInit() { return true; }
    public virtual void _OnFree() { }
    public virtual void _OnRegEvent() { }
    public virtual void _OnUnregEvent() { }
    public virtual void _OnOpen() { }
    public virtual void _OnClose() { }
    public virtual void _OnLateUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Create() {
        if (created) return;
        created = true;
        _OnCreate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Destroy() {
        if (!created) return;
        _Free();
        _OnDestroy();
        created = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool _Init() {
        // inited takes _OnInit's result, so a failed init leaves it false and the next _Init calls
        // _OnInit again.
        if (!inited) inited = _OnInit();
        return inited;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Free() {
        if (!inited) return;
        _Close();
        _OnFree();
        inited = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Open() {
        // Opening needs a successful init, and events are registered before _OnOpen runs.
        if (!inited || active) return;
        active = true;
        _OnRegEvent();
        _OnOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Close() {
        if (!active) return;
        _OnUnregEvent();
        _OnClose();
        active = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _LateUpdate() {
        if (active) _OnLateUpdate();
    }
    #endregion

    #region 事件
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterEvent(EUIEvent uiEvent, Action handler) {
        s_eventHandlers.TryGetValue(uiEvent, out var handlers);
        // A missing key gives null handlers, and null + handler is just handler; registering the
        // same handler twice makes it run twice.
        s_eventHandlers[uiEvent] = handlers + handler;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnRegisterEvent(EUIEvent uiEvent, Action handler) {
        if (s_eventHandlers.TryGetValue(uiEvent, out var handlers)) s_eventHandlers[uiEvent] = handlers - handler;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DispatchEvent(EUIEvent uiEvent) {
        // Removing the last handler leaves a null entry, which the ?. skips.
        if (s_eventHandlers.TryGetValue(uiEvent, out var handlers)) handlers?.Invoke();
    }
    #endregion
}
