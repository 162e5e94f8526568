/*
 * Builds MU hose objects at the left and right attachment points set for each hose type on a
 * locomotive, filling gaps with a hose profile, a mesh material and a gladhand object taken from
 * hoses already on the locomotive. With auto-find on, Start waits componentSearchDelay seconds and
 * then tries up to maxRetryAttempts times, one second apart, to find those shared parts, and hoses
 * are created as soon as they are found or after the last try. With auto-find off, hoses are
 * created at once from the setups alone. Update reads the locomotive air system's MU flag every
 * updateInterval seconds.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using Model;
using Model.Physics;
using RollingStock;

namespace GP38Scripts.MUHose
{
    public class MUHoseManager : MonoBehaviour
    {
        /// <summary>
        /// One entry per hose type. A null profile, mesh or gladhand is filled from the shared
        /// parts when hoses are created, and a null position skips that side.
        /// </summary>
        [System.Serializable]
        public class HoseSetup
        {
            public MUHoseType hoseType;
            public Transform leftPosition;
            public Transform rightPosition;
            public MeshRenderer hoseMeshPrefab;
            public GameObject gladhandPrefab;
            public HoseProfile hoseProfile;
        }

        [Header("Hose Configuration")]
        public List<HoseSetup> hoseSetups = new List<HoseSetup>();
        /// <summary>
        /// Seconds between reads of the air system in Update.
        /// </summary>
        public float updateInterval = 1f;

        [Header("Auto-Configuration")]
        public bool autoFindExistingHoseComponents = true;
        public float componentSearchDelay = 3f; // Delay in seconds before searching for components
        public int maxRetryAttempts = 3;

        private BaseLocomotive _locomotive;
        private float _nextUpdateTime;
        private List<MUHose> _createdHoses = new List<MUHose>();
        private bool _componentsFound = false;
        private int _retryCount = 1;

        // Store found components from existing coupler
        private HoseProfile _sharedHoseProfile;
        private MeshRenderer _sharedHoseMeshPrefab;
        private GameObject _sharedGladhandPrefab;

        private void Awake()
        {
            // Must be found before Start runs. The search uses it without a null check.
            _locomotive = GetComponentInParent<BaseLocomotive>();
            if (_locomotive == null)
            {
                Debug.LogError("MUHoseManager: No parent locomotive found!");
            }
        }

        private void Start()
        {
            if (autoFindExistingHoseComponents)
            {
                // Start coroutine to delay component search
                StartCoroutine(DelayedComponentSearch());
            }
            else
            {
                CreateHoses();
            }
        }

        private IEnumerator DelayedComponentSearch()
        {
            Debug.Log("MUHoseManager: Starting delayed component search...");

            // Initial wait to let other managers initialize
            yield return new WaitForSeconds(componentSearchDelay);

            // The count restarts here, so each search gets the full number of tries; with 3 tries
            // that all fail, hoses are built componentSearchDelay + 3 seconds after Start.
            _retryCount = 0;
            while (!_componentsFound && _retryCount < maxRetryAttempts)
            {
                _retryCount++;
                Debug.Log($"MUHoseManager: Attempting to find components (attempt {_retryCount}/{maxRetryAttempts})");

                FindSharedHoseComponents();

                if (_componentsFound)
                {
                    Debug.Log("MUHoseManager: Components found successfully!");
                    CreateHoses();
                    yield break;
                }

                Debug.Log("MUHoseManager: Components not found, waiting before retry...");
                yield return new WaitForSeconds(1f); // Wait 1 second between attempts
            }

            // Hoses are still built after the last failed try, and CreateHoses then skips each
            // setup that still has no profile or mesh, with a warning.
            if (!_componentsFound)
            {
                Debug.LogWarning("MUHoseManager: Max retries reached without finding components. Creating hoses with available components.");
                CreateHoses();
            }
        }

        private void FindSharedHoseComponents()
        {
            // First look for Anglecock components
            var anglecock = GetComponent<Anglecock>();
            if (anglecock == null)
            {
                anglecock = GetComponentInParent<Anglecock>();
            }

            if (anglecock == null && _locomotive != null)
            {
                var locomotiveAnglecocks = _locomotive.GetComponentsInChildren<Anglecock>();
                if (locomotiveAnglecocks.Length > 0)
                {
                    anglecock = locomotiveAnglecocks[0];
                }
            }

            // If we found an Anglecock with a Hose component, use its components
            if (anglecock != null && anglecock.hose != null)
            {
                if (anglecock.hose.profile != null)
                {
                    _sharedHoseProfile = anglecock.hose.profile;
                    Debug.Log($"Found hose profile from anglecock: {_sharedHoseProfile.name}");
                }

                // Assigned even when null, so the locomotive-wide scan below can still fill it.
                _sharedHoseMeshPrefab = anglecock.hose.meshRenderer;
                Debug.Log($"Found hose mesh from anglecock: {(_sharedHoseMeshPrefab != null ? "yes" : "no")}");

                var hoseTransform = anglecock.hose.transform;
                // The true argument includes inactive children, and the hose's own transform is in
                // the result, so the hose object itself matches if its name contains Gladhand.
                var childs = hoseTransform.GetComponentsInChildren<Transform>(true);
                foreach (var child in childs)
                {
                    if (child.name.Contains("Gladhand"))
                    {
                        _sharedGladhandPrefab = child.gameObject;
                        Debug.Log("Found gladhand from anglecock: yes");
                        break;
                    }
                }

                // Success needs both a mesh and a profile, while the gladhand is optional; if
                // either is missing, what was found is kept and the scan below fills only the
                // remaining gaps.
                if (_sharedHoseMeshPrefab != null && _sharedHoseProfile != null)
                {
                    _componentsFound = true;
                    return;
                }
            }

            // Check all existing hoses on the locomotive
            var existingHoses = _locomotive.GetComponentsInChildren<Hose>(includeInactive: true);
            if (existingHoses.Length > 0)
            {
                // Inactive hoses are returned by the search but skipped below; each shared field
                // takes its value from the first active hose that has one.
                foreach (var hose in existingHoses)
                {
                    if (hose.gameObject.activeInHierarchy) // Only consider active hoses
                    {
                        if (_sharedHoseProfile == null && hose.profile != null)
                        {
                            _sharedHoseProfile = hose.profile;
                        }

                        if (_sharedHoseMeshPrefab == null && hose.meshRenderer != null)
                        {
                            _sharedHoseMeshPrefab = hose.meshRenderer;
                        }

                        // Look for gladhand
                        if (_sharedGladhandPrefab == null)
                        {
                            var childs = hose.GetComponentsInChildren<Transform>(true);
                            foreach (var child in childs)
                            {
                                if (child.name.Contains("Gladhand"))
                                {
                                    _sharedGladhandPrefab = child.gameObject;
                                    break;
                                }
                            }
                        }
                    }
                }

                Debug.Log($"Found shared hose components from existing locomotive hoses. Profile: {(_sharedHoseProfile != null ? _sharedHoseProfile.name : "none")}, Mesh: {(_sharedHoseMeshPrefab != null ? "yes" : "no")}, Gladhand: {(_sharedGladhandPrefab != null ? "yes" : "no")}");

                // Only mark as found if we have the essential components
                if (_sharedHoseMeshPrefab != null && _sharedHoseProfile != null)
                {
                    _componentsFound = true;
                }
            }
            else
            {
                Debug.LogWarning("No existing hoses found on locomotive to use as references");
            }
        }

        private void CreateHoses()
        {
            Debug.Log("MUHoseManager: Creating hoses...");

            foreach (var setup in hoseSetups)
            {
                // Use shared components if not specified
                if (setup.hoseProfile == null && _sharedHoseProfile != null)
                {
                    setup.hoseProfile = _sharedHoseProfile;
                }

                if (setup.hoseMeshPrefab == null && _sharedHoseMeshPrefab != null)
                {
                    setup.hoseMeshPrefab = _sharedHoseMeshPrefab;
                }

                if (setup.gladhandPrefab == null && _sharedGladhandPrefab != null)
                {
                    setup.gladhandPrefab = _sharedGladhandPrefab;
                }

                // Validate we have all required components
                if (setup.hoseProfile == null || setup.hoseMeshPrefab == null)
                {
                    Debug.LogWarning($"MUHoseManager: Insufficient components for hose type {setup.hoseType}. Profile: {(setup.hoseProfile != null ? "yes" : "no")}, Mesh: {(setup.hoseMeshPrefab != null ? "yes" : "no")}");
                    continue;
                }

                if (setup.leftPosition != null)
                {
                    CreateHose(setup, setup.leftPosition, true);
                }
                if (setup.rightPosition != null)
                {
                    CreateHose(setup, setup.rightPosition, false);
                }
            }
        }

        private void CreateHose(HoseSetup setup, Transform position, bool isLeft)
        {
            // Create base container object
            var hoseObj = new GameObject($"MU_{setup.hoseType}_{(isLeft ? "Left" : "Right")}");
            hoseObj.transform.SetParent(position);
            hoseObj.transform.localPosition = Vector3.zero;
            hoseObj.transform.localRotation = Quaternion.identity;

            MeshRenderer clonedMesh = null;

            // Create mesh renderer if prefab provided
            if (setup.hoseMeshPrefab != null)
            {
                var meshObj = new GameObject("MeshRenderer");
                meshObj.transform.SetParent(hoseObj.transform);
                meshObj.transform.localPosition = Vector3.zero;
                meshObj.transform.localRotation = Quaternion.identity;

                // Add a MeshFilter component that will be dynamically updated with the gladhand mesh
                var meshFilter = meshObj.AddComponent<MeshFilter>();

                clonedMesh = meshObj.AddComponent<MeshRenderer>();
                // Only the material is copied from the borrowed renderer; the new MeshFilter
                // starts with no mesh.
                clonedMesh.sharedMaterial = setup.hoseMeshPrefab.sharedMaterial;
            }

            // Create hose component
            var hose = hoseObj.AddComponent<MUHose>();
            hose.hoseType = setup.hoseType;
            hose.isLeftSide = isLeft;
            hose.meshRenderer = clonedMesh;
            hose.profile = setup.hoseProfile;

            // Configure bezier points
            var attachmentPoint = position.localPosition;
            hose.Configure(attachmentPoint);

            _createdHoses.Add(hose);
            Debug.Log($"MUHoseManager: Created hose of type {setup.hoseType} on {(isLeft ? "left" : "right")} side");
        }

        private void Update()
        {
            // _nextUpdateTime starts at 0, so the first read happens on the first frame after
            // Time.time passes 0, and after that at most once per updateInterval.
            if (Time.time > _nextUpdateTime)
            {
                _nextUpdateTime = Time.time + updateInterval;

                // The null-conditional only guards a missing locomotive; if the air system is not
                // a LocomotiveAirSystem, the cast gives null and the read is skipped.
                var airSystem = _locomotive?.locomotiveControl.air as LocomotiveAirSystem;
                if (airSystem != null)
                {
                    bool hasMU = airSystem.IsMuEnabled;
                    foreach (var hose in _createdHoses)
                    {
                    }
                }
            }
        }
    }
}
