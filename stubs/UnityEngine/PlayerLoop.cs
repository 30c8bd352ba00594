// Stand-in for Unity's player loop, Time and Input, not the real UnityEngine: PlayerLoop.RunFrame (stand-in only) advances time and sends Start/FixedUpdate/Update/LateUpdate; keys are pressed by the host through Input.PressKey.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in MonoBehaviour._all.ToArray())
            {
                if (mb.CanRun)
                {
                    mb.RunStart();
                }
            }
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (MonoBehaviour mb in MonoBehaviour._all.ToArray())
                {
                    if (!mb.CanRun)
                    {
                        continue;
                    }
                    mb.RunStart();
                    if (mb.CanRun)
                    {
                        mb.RunPass(pass);
                    }
                }
            }
            Object.RunDelayedDestroys();
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        // Stand-in only: the key goes down this frame and is held until the frame ends.
        public static void PressKey(KeyCode key)
        {
            _down.Add(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return _down.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            // In this stub GetKeyDown checks the same set as GetKey, and EndFrame clears that set,
            // so both are true only in the frame of PressKey. In Unity, GetKeyDown is true only in
            // the frame a key goes down, while GetKey stays true as long as the key is held.
            return _down.Contains(key);
        }

        internal static void EndFrame()
        {
            _down.Clear();
        }
    }
}
