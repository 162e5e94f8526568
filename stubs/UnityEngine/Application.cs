// Stand-in for the engine's application data: the folder where a game keeps its player's files.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by the host to a folder of its own.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
    }
}
