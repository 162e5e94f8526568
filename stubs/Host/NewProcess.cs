// Each start of the game is a new process in the game; the host starts again in one process (tests),
// so the state the packages keep across starts is cleared: the messenger's recipients and the
// JSON subtype library's caches of each type's subtypes (which hold the last start's part types).
using System.Collections;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;
using JsonSubTypes;

namespace Host
{
    internal static class NewProcess
    {
        public static void Reset()
        {
            Messenger.Reset();
            foreach (var field in typeof(JsonSubtypes).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (field.GetValue(null) is IDictionary cache)
                {
                    cache.Clear();
                }
            }
        }
    }
}
