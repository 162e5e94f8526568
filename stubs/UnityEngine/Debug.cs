// Stand-in for UnityEngine.Debug: log lines go to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogWarning(object message) => System.Console.WriteLine($"[Warning] {message}");

        public static void LogError(object message) => System.Console.WriteLine($"[Error] {message}");

        /// <summary>
        /// Unity keeps the context separate; here its name joins the text.
        /// </summary>
        public static void LogError(object message, Object context) => LogError($"{message} ({context.name})");
    }
}
