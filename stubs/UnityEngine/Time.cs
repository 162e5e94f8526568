// Stand-in for UnityEngine.Time: the engine's clock, advanced one frame at a time by Engine.RunFrame, and its fixed steps.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameSeconds = 1f / 30f;

        public static float time { get; private set; }

        public static float deltaTime => FrameSeconds;

        /// <summary>The physics step: FixedUpdate runs once for each that the clock has passed.</summary>
        public static float fixedDeltaTime => 0.02f;

        private static int fixedSteps;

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

        /// <summary>True, counting it, while a fixed step is due up to the clock's time.</summary>
        internal static bool NextFixedStep()
        {
            if ((fixedSteps + 1) * (double)fixedDeltaTime > frameCount * (double)FrameSeconds)
            {
                return false;
            }
            fixedSteps++;
            return true;
        }

        internal static void Reset()
        {
            time = 0;
            frameCount = 0;
            fixedSteps = 0;
        }
    }
}
