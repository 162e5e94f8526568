// Stand-in for UnityEngine.Time: the engine's clock, advanced one frame at a time by Engine.RunFrame.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameSeconds = 1f / 30f;

        public static float time { get; private set; }

        public static float deltaTime => FrameSeconds;

        /// <summary>The physics step: the frame here.</summary>
        public static float fixedDeltaTime => FrameSeconds;

        /// <summary>No scene is loaded after the start, so the time since the start.</summary>
        public static float timeSinceLevelLoad => time;

        public static int frameCount { get; private set; }

        /// <summary>Real seconds since the start: each frame counts as its length, paused or not.</summary>
        public static float realtimeSinceStartup => time;

        internal static void Advance()
        {
            frameCount++;
            time += FrameSeconds;
        }

        internal static void Reset()
        {
            time = 0;
            frameCount = 0;
        }
    }
}
