// Stand-in for the Unity engine's Input: holds what the host (the engine's frame loop) sets for the frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { UpArrow, DownArrow, LeftArrow, RightArrow }

    public static class Input
    {
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<int> mouseButtonsDown = new HashSet<int>();
        public static readonly HashSet<int> mouseButtonsUp = new HashSet<int>();
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
        public static bool GetMouseButtonDown(int button) => mouseButtonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => mouseButtonsUp.Contains(button);
        /// <summary>
        /// An axis name that is not set gives 0 in this stub, unlike Unity, which throws an
        /// ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var value) ? value : 0f;
    }
}
