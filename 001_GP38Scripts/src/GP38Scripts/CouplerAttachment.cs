/*
 * Keeps this object fixed to one Coupler of its car, chosen by end, at a position and rotation
 * offset set in the coupler's local frame. Start waits initialDelay seconds, then searches up to
 * maxAttempts times, retryDelay apart, for a Coupler under the car root whose end matches
 * attachToEnd. Until one is found, Update leaves the transform alone; after the last failed try it
 * logs an error and stops looking.
 */
using UnityEngine;
using RollingStock;
using Model;
using System.Collections;

namespace GP38Scripts
{
    public class CouplerAttachment : MonoBehaviour
    {
        [Header("Coupler Settings")]
        public Car.End attachToEnd;
        public Vector3 positionOffset;
        public Vector3 rotationOffset;

        private Coupler targetCoupler;
        /// <summary>
        /// With 5 tries 0.5 s apart after a 0.2 s wait, the search ends about 2.7 s after Start.
        /// </summary>
        private int maxAttempts = 5;
        private float retryDelay = 0.5f;
        private float initialDelay = 0.2f;

        void Start()
        {
            StartCoroutine(DelayedStart());
        }

        IEnumerator DelayedStart()
        {
            yield return new WaitForSeconds(initialDelay);
            StartCoroutine(FindTargetCouplerWithRetries());
        }

        void Update()
        {
            if (targetCoupler != null)
            {
                // TransformVector applies the coupler's rotation and scale to the offset, so the
                // offset turns with the coupler. rotationOffset is applied after the coupler's
                // rotation, in its local axes.
                transform.position = targetCoupler.transform.position + targetCoupler.transform.TransformVector(positionOffset);
                transform.rotation = targetCoupler.transform.rotation * Quaternion.Euler(rotationOffset);
            }
        }

        IEnumerator FindTargetCouplerWithRetries()
        {
            int attempts = 0;
            while (targetCoupler == null && attempts < maxAttempts)
            {
                FindTargetCouplerBroad();
                if (targetCoupler != null)
                    yield break;

                attempts++;
                yield return new WaitForSeconds(retryDelay);
            }

            if (targetCoupler == null)
            {
                Debug.LogError("CouplerAttachment: Target coupler not found after multiple attempts. This script will not function correctly.");
            }
        }

        void FindTargetCouplerBroad()
        {
            Transform carRoot = FindCarRoot();
            if (carRoot != null)
            {
                SearchForCoupler(carRoot);
            }
        }

        /// <summary>
        /// The fallbacks run in this order: the nearest ancestor or self with a Car, then the
        /// nearest named Body, then four parents up, or the topmost if there are fewer. The result
        /// is never null.
        /// </summary>
        Transform FindCarRoot()
        {
            Transform current = transform;
            while (current != null)
            {
                if (current.GetComponent<Car>() != null)
                    return current;
                current = current.parent;
            }

            // If Car component not found, try to find a GameObject named "Body" in the hierarchy
            current = transform;
            while (current != null)
            {
                if (current.name == "Body")
                    return current;
                current = current.parent;
            }

            // If still not found, go up 4 levels
            current = transform;
            for (int i = 0; i < 4 && current.parent != null; i++)
            {
                current = current.parent;
            }
            return current;
        }

        void SearchForCoupler(Transform root)
        {
            // Inactive children are included, and the first match in hierarchy order wins. A
            // Coupler on an object whose name does not contain "Coupler" is never found.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in all)
            {
                if (child.name.Contains("Coupler"))
                {
                    Coupler coupler = child.GetComponent<Coupler>();
                    if (coupler != null && coupler.end == attachToEnd)
                    {
                        targetCoupler = coupler;
                        Debug.Log($"CouplerAttachment: Found target coupler for {attachToEnd} at {GetGameObjectPath(coupler.gameObject)}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the slash-separated path from the scene root, used only in the log message.
        /// </summary>
        string GetGameObjectPath(GameObject obj)
        {
            string path = obj.name;
            Transform current = obj.transform;
            while (current.parent != null)
            {
                current = current.parent;
                path = current.name + "/" + path;
            }
            return path;
        }
    }
}
