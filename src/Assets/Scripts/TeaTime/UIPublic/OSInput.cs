using System.Runtime.CompilerServices;
using UnityEngine;

public static class OSInput {
    // x: horizontal wheel, y: the mouse's horizontal move this frame (dragging), z: vertical wheel
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetMouseScrollDelta() {
        return new Vector3(Input.mouseScrollDelta.x, Input.GetAxis("Mouse X"), Input.mouseScrollDelta.y);
    }
}

public static class RectTransformExtensions {
    // The rect's lower-left corner on screen
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseInPos(this RectTransform rectTrans) {
        // Sums local positions only, so it holds when no transform on the chain is rotated or
        // scaled and the root sits at the screen's lower-left.
        var pos = new Vector2(rectTrans.rect.x, rectTrans.rect.y);
        for (Transform t = rectTrans; t != null; t = t.parent) {
            pos.x += t.localPosition.x;
            pos.y += t.localPosition.y;
        }
        return pos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseIn(this RectTransform rectTrans) {
        var pos = rectTrans.GetMouseInPos();
        var mouse = Input.mousePosition;
        // Edges are inclusive: a mouse on the border counts as in.
        return mouse.x >= pos.x && mouse.x <= pos.x + rectTrans.rect.width && mouse.y >= pos.y && mouse.y <= pos.y + rectTrans.rect.height;
    }
}

public struct IntRange {
    public int min;
    public int max;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int min, int max) {
        this.min = min;
        this.max = max;
    }
}

// A thread's data as the profiler's thread headers show it
public class GameData {
    public string name;
    public int state; // 0: running, 1: sleeping
}

// The game's thread controller; the profiler only names it
public class GameThreadController { }
