// Stand-in for the engine's player loop: the host runs frames, each advancing the clock and
// running FixedUpdate per fixed step due, Start/Update, coroutines and LateUpdate of the active behaviours, then what the game hooked on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();

        /// <summary>Runs once per frame, after the behaviours.</summary>
        public static event Action? FrameUpdate;

        /// <summary>Runs in each frame's GUI pass, after the behaviours' OnGUI.</summary>
        public static event Action? GuiPass;

        public static void RunFrame()
        {
            Time.Advance();
            var behaviours = objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            while (Time.NextFixedStep())
            {
                foreach (var behaviour in behaviours)
                {
                    behaviour.RunFrame("FixedUpdate");
                }
            }
            foreach (var behaviour in behaviours)
            {
                behaviour.RunFrame("Update");
            }
            foreach (var behaviour in behaviours)
            {
                behaviour.RunCoroutines();
            }
            foreach (var behaviour in behaviours)
            {
                behaviour.RunFrame("LateUpdate");
            }
            FrameUpdate?.Invoke();
            DrawGui(behaviours);
        }

        /// <summary>A GUI pass between frames, as the engine runs one for each input event: what is on screen now.</summary>
        public static void DrawGui() => DrawGui(objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList());

        private static void DrawGui(List<MonoBehaviour> behaviours)
        {
            DrawnControls.BeginPass();
            foreach (var behaviour in behaviours.Where(b => b.Runs))
            {
                behaviour.Send("OnGUI");
            }
            GuiPass?.Invoke();
            DrawnControls.EndPass();
        }

        /// <summary>Destroys every object and clears the clock, for a new start in the same process.</summary>
        public static void Reset()
        {
            foreach (var gameObject in objects.ToList())
            {
                if (gameObject.transform.parent == null)
                {
                    gameObject.DestroyNow();
                }
            }
            objects.Clear();
            FrameUpdate = null;
            GuiPass = null;
            DrawnControls.Reset();
            Time.Reset();
            InputSystem.InputAction.Reset();
        }
    }
}
