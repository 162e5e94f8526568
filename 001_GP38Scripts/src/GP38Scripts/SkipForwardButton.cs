/*
 * In-world button that writes a momentary SkipForward flag to the nearest parent KeyValueObject:
 * true when picked, false when released. Its tooltip shows the NextTrackName value.
 */
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts;

public class SkipForwardButton : MonoBehaviour, IPickable
{
    private KeyValueObject keyValueObject;

    public float MaxPickDistance => 100f;

    public int Priority => 1;

    public TooltipInfo TooltipInfo
    {
        get
        {
            // Until Start has found the KeyValueObject, or if none exists, the tooltip shows the
            // fallback text and Activate and Deactivate do nothing.
            var nextTrackName = keyValueObject != null
                ? keyValueObject.Get("NextTrackName").StringValue
                : "No next track available";
            return new TooltipInfo("Skip Forward Button", $"Next Track: {nextTrackName}");
        }
    }

    /// <summary>
    /// Activation is limited by PickableActivationFilter.MainplayerNotLocal.
    /// </summary>
    public PickableActivationFilter ActivationFilter => PickableActivationFilter.MainplayerNotLocal;

    // Start is called before the first frame update
    private void Start()
    {
        keyValueObject = GetComponentInParent<KeyValueObject>();

        if (keyValueObject == null) Debug.LogError("KeyValueObject not found.");
    }

    public void Activate(PickableActivateEvent evt)
    {
        if (keyValueObject != null) keyValueObject.Set("SkipForward", Value.Bool(true));
    }

    public void Deactivate()
    {
        if (keyValueObject != null) keyValueObject.Set("SkipForward", Value.Bool(false));
    }
}
