/*
 * A labelled button that passes its stored integer, data, to onClick when the engine reports a
 * click.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIButton : MonoBehaviour {
    public string text;
    public int data;
    public Action<int> onClick;

    // The engine's pointer click
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick() {
        onClick?.Invoke(data);
    }
}
