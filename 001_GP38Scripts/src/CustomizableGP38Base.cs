using UnityEngine;

/// <summary>
/// Marker component; the inspector patch looks for it to offer the Build button.
/// </summary>
public class CustomizableGP38Base : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
