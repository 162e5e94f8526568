using UnityEngine;

/// <summary>
/// Allows a Unity Object to oscillate (swivel) along a chosen axis,
/// with a secondary swivel along one of the other two axes.
/// </summary>
public class MarsLightController : MonoBehaviour
{
    /// <summary>
    /// Time advances by speed per second, and the main swing completes one full cycle every 2 time
    /// units, so speed 1 gives a 2-second sweep.
    /// </summary>
    public float speed = 1.0f; //Public variable to control speed - adjust as needed in the inspector
    public float amplitude = 30.0f; //Degrees for rotation. Set to appropriate value for object
    public Axis rotationAxis = Axis.X; //Initial axis for oscillation rotation

    private float time;
    /// <summary>
    /// The pose at Start is the centre of the swing, so edits made to the rotation afterwards are
    /// overwritten every frame.
    /// </summary>
    private Vector3 initialRotation;

    void Start()
    {
        initialRotation = transform.localEulerAngles;
    }

    void Update()
    {
        time += Time.deltaTime * speed;
        float sine = Mathf.Sin(time * Mathf.PI) * amplitude;
        // The secondary swivel runs at twice the main frequency with the same amplitude, tracing a
        // figure-eight pattern.
        float swivel = Mathf.Sin(time * Mathf.PI * 2) * amplitude;

        Vector3 newRotation = initialRotation;

        switch (rotationAxis)
        {
            case Axis.X:
                newRotation.x += sine;
                newRotation.z += swivel;
                break;
            case Axis.Y:
                newRotation.y += sine;
                newRotation.x += swivel;
                break;
            case Axis.Z:
                newRotation.z += sine;
                newRotation.x += swivel;
                break;
        }

        // The rotation is rebuilt from the initial pose each frame rather than accumulated, so the
        // motion never drifts.
        transform.localRotation = Quaternion.Euler(newRotation);
    }

    public enum Axis { X, Y, Z }
}
