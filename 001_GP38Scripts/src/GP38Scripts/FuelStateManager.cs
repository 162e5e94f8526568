using UnityEngine;
using Model;
using Model.Physics;
using Audio;

namespace GP38Scripts;

/// <summary>
/// Added once per locomotive by the OnEnable patch; silences engine audio when fuel runs out and
/// restores it on refuel.
/// </summary>
public class FuelStateManager : MonoBehaviour
{
    private BaseLocomotive locomotive;
    private PrimeMover primeMover;
    private PrimeMoverAudioPlayer activePrimeMoverAudioPlayer;

    public void Initialize(BaseLocomotive loco)
    {
        locomotive = loco;
        primeMover = locomotive.GetComponentInChildren<PrimeMover>();
        // The first player is the active one from the start, so the first fuel-out silences it too.
        activePrimeMoverAudioPlayer = primeMover != null ? primeMover.GetComponentInChildren<PrimeMoverAudioPlayer>() : null;
        
        // Subscribe to the OnHasFuelDidChange event
        locomotive.OnHasFuelDidChange += HandleFuelStateChange;
    }
    
    private void HandleFuelStateChange()
    {
        if (locomotive.HasFuel)
        {
            // Reapply the behavior when fuel is restored
            ReapplyPrimeMoverAudioPlayerBehavior();
        }
        else
        {
            // Stop all active audio sources when fuel is depleted
            StopActivePrimeMoverAudioPlayer();
        }
    }

    private void ReapplyPrimeMoverAudioPlayerBehavior()
    {
        if (primeMover != null)
        {
            // Retrieve all PrimeMoverAudioPlayer components in children
            var audioPlayers = primeMover.GetComponentsInChildren<PrimeMoverAudioPlayer>();

            // Only the first player keeps sound; any others are stopped so a single engine loop is
            // heard.
            if (audioPlayers.Length > 0)
            {
                // Assign the first found PrimeMoverAudioPlayer as active
                activePrimeMoverAudioPlayer = audioPlayers[0];

                // Reapply the required state changes; they stop every source, so the loop is started again
                PrimeMoverAudioPlayerPatches.PostfixOnEnable(activePrimeMoverAudioPlayer);
                PrimeMoverAudioPlayerPatches.StartPlaying(activePrimeMoverAudioPlayer);

                // Disable other audio players if there are multiple
                for (var i = 1; i < audioPlayers.Length; i++)
                {
                    // Mute or disable secondary players
                    PrimeMoverAudioPlayerPatches.StopAllAudioSources(audioPlayers[i]);
                }
            }
            else
            {
                Debug.LogError("PrimeMoverAudioPlayer component is missing on the PrimeMover GameObject.");
            }
        }
    }

    private void StopActivePrimeMoverAudioPlayer()
    {
        if (activePrimeMoverAudioPlayer != null)
        {
            // Stop all AudioSources of the active PrimeMoverAudioPlayer while keeping volume settings intact
            PrimeMoverAudioPlayerPatches.StopAllAudioSources(activePrimeMoverAudioPlayer);
        }
    }
}
