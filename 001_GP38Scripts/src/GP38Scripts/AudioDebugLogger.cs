using System.Collections;
using UnityEngine;

namespace GP38Scripts
{
    // This will log any playing AudioSource in whatever object this is attached to, and it's child objects.
    // Handy for finding out what sounds are playing so you can find where the sound is coming from.
    public class AudioDebugLogger : MonoBehaviour
    {
        /// <summary>
        /// Logs every five seconds for as long as the object lives; meant for diagnosis only.
        /// </summary>
        private void Start()
        {
            StartCoroutine(LogAudioSources());
        }

        private IEnumerator LogAudioSources()
        {
            while (true)
            {
                if (transform.parent != null)
                {
                    // Scans from the parent, so sibling objects are covered as well as this
                    // object's children.
                    AudioSource[] audioSources = transform.parent.GetComponentsInChildren<AudioSource>();

                    foreach (AudioSource audio in audioSources)
                    {
                        if (audio.isPlaying)
                        {
                            // A one-shot can play on a source with no clip of its own.
                            Debug.Log($"Audio Source Playing: {(audio.clip != null ? audio.clip.name : "(no clip)")}" +
                                      $"\nVolume: {audio.volume}" +
                                      $"\nLoop: {audio.loop}" +
                                      $"\nPitch: {audio.pitch}" +
                                      $"\nSpatial Blend: {audio.spatialBlend}" + 
                                      $"\nAttached GameObject: {audio.gameObject.name}");
                        }
                    }
                }
                else
                {
                    Debug.Log("No parent found for this GameObject.");
                }

                yield return new WaitForSeconds(5f);
            }
        }
    }
}
