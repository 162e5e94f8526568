using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// Points every child AudioSource, inactive ones included, at the locomotive mixer group once
    /// at start.
    /// </summary>
    public class AudioSourceInitializer : MonoBehaviour
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<AudioSourceInitializer>();

        private void Start()
        {
            // When the prefab is initially instantiated in-game, the GameObject defaults to setting the mixer to "Possessed" 
            // So we run this to loop through all possible child AudioSources and setting it to the default Locomotive mixer,
            // Because there should never be a time when the prefab is instantiated but not in use..
            SetAllChildAudioSourcesToLocomotiveGroup();
        }

        private void SetAllChildAudioSourcesToLocomotiveGroup()
        {
            // Unity's object bool operator also treats a destroyed mixer as missing, not only a
            // null one.
            if (!Audio.AudioController.Shared?.mixer)
            {
                Log.Error("AudioController or mixer not available");
                return;
            }

            // true includes inactive children, so sources enabled later are already routed.
            var childAudioSources = GetComponentsInChildren<AudioSource>(true);

            if (childAudioSources.Length == 0)
            {
                Log.Debug("No AudioSource components found in children");
                return;
            }

            foreach (var audioSource in childAudioSources)
            {
                // Runs only once, so sources added after Start keep their own mixer group.
                audioSource.outputAudioMixerGroup = Audio.AudioController.Group.Locomotive;
            }

            Log.Debug("Set {count} AudioSource components to Locomotive mixer group", childAudioSources.Length);
        }
    }
}
