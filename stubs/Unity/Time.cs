// Stand-in for UnityEngine.Time (Unity engine host): game, unscaled and fixed clocks advanced by the
// frame loop; inside a fixed step time and deltaTime follow the fixed clock, as in Unity.
namespace UnityEngine
{
    public static class Time
    {
        static double frameTime;
        static float frameDelta;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; private set; }

        public static double timeAsDouble => inFixedTimeStep ? fixedTimeAsDouble : frameTime;
        public static float time => (float)timeAsDouble;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : frameDelta;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; private set; }
        public static double fixedTimeAsDouble { get; private set; }
        public static float fixedTime => (float)fixedTimeAsDouble;

        internal static void BeginFrame(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTimeAsDouble += delta;
            frameDelta = delta * timeScale;
            frameTime += frameDelta;
        }

        // Enters the next fixed step due by the game clock, or leaves fixed stepping.
        internal static bool NextFixedStep()
        {
            inFixedTimeStep = fixedTimeAsDouble + fixedDeltaTime <= frameTime;
            if (inFixedTimeStep) fixedTimeAsDouble += fixedDeltaTime;
            return inFixedTimeStep;
        }

        internal static void Reset()
        {
            frameTime = unscaledTimeAsDouble = fixedTimeAsDouble = 0;
            frameDelta = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
