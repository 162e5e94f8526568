/*
 * Rebuilds the hose configuration of the MUHoseManager on the same GameObject when the object
 * awakes. Each of four hose types gets one setup entry if at least one of its left or right
 * transforms is assigned. All entries share the same mesh prefab, gladhand prefab and hose
 * profile. The manager's list is cleared first, so any setups entered directly on the manager are
 * replaced by the ones built here.
 */
using UnityEngine;
using RollingStock;

namespace GP38Scripts.MUHose
{
    /// <summary>
    /// Pre-configured setup for GP38-2 locomotive hoses
    /// Attach this to the GP38-2 prefab to automatically configure hoses
    /// </summary>
    [RequireComponent(typeof(MUHoseManager))]
    public class GP38MUHoseSetup : MonoBehaviour
    {
        /// <summary>
        /// This one profile is given to every hose type, not only the main brake pipe.
        /// </summary>
        [Header("References")]
        public HoseProfile mainHoseProfile;
        /// <summary>
        /// Shared by all four setups, so every hose uses the same mesh and gladhand.
        /// </summary>
        public MeshRenderer hoseMeshPrefab;
        public GameObject gladhandPrefab;
        
        /// <summary>
        /// Each left and right pair is optional; a hose type whose two transforms are both null
        /// gets no entry.
        /// </summary>
        [Header("Hose Positions")]
        public Transform mainBrakePipeLeft;
        public Transform mainBrakePipeRight;
        public Transform independentAppReleaseLeft;
        public Transform independentAppReleaseRight;
        public Transform actuatingLeft;
        public Transform actuatingRight;
        public Transform mainReservoirLeft;
        public Transform mainReservoirRight;
        
        void Awake()
        {
            SetupHoses();
        }
        
        void SetupHoses()
        {
            MUHoseManager manager = GetComponent<MUHoseManager>();
            // RequireComponent normally adds the manager, so this only triggers when it is absent
            // anyway; setup then stops before the list is touched.
            if (manager == null)
            {
                Debug.LogError("GP38MUHoseSetup: MUHoseManager component not found!");
                return;
            }
            
            // Clear any existing setups
            manager.hoseSetups.Clear();
            
            // Add main brake pipe setup
            if (mainBrakePipeLeft != null || mainBrakePipeRight != null)
            {
                // A pair with one side set still produces an entry; for example, only
                // mainBrakePipeRight assigned gives an entry whose leftPosition is null.
                manager.hoseSetups.Add(new MUHoseManager.HoseSetup
                {
                    hoseType = MUHoseType.MainBrakePipe,
                    leftPosition = mainBrakePipeLeft,
                    rightPosition = mainBrakePipeRight,
                    hoseMeshPrefab = hoseMeshPrefab,
                    gladhandPrefab = gladhandPrefab,
                    hoseProfile = mainHoseProfile
                });
            }
            
            // Add independent application/release setup
            if (independentAppReleaseLeft != null || independentAppReleaseRight != null)
            {
                manager.hoseSetups.Add(new MUHoseManager.HoseSetup
                {
                    hoseType = MUHoseType.IndependentApplicationRelease,
                    leftPosition = independentAppReleaseLeft,
                    rightPosition = independentAppReleaseRight,
                    hoseMeshPrefab = hoseMeshPrefab,
                    gladhandPrefab = gladhandPrefab,
                    hoseProfile = mainHoseProfile
                });
            }
            
            // Add actuating setup
            if (actuatingLeft != null || actuatingRight != null)
            {
                manager.hoseSetups.Add(new MUHoseManager.HoseSetup
                {
                    hoseType = MUHoseType.Actuating,
                    leftPosition = actuatingLeft,
                    rightPosition = actuatingRight,
                    hoseMeshPrefab = hoseMeshPrefab,
                    gladhandPrefab = gladhandPrefab,
                    hoseProfile = mainHoseProfile
                });
            }
            
            // Add main reservoir setup
            if (mainReservoirLeft != null || mainReservoirRight != null)
            {
                // The four blocks run in this fixed order, so the list order follows hose type
                // rather than which transforms are assigned.
                manager.hoseSetups.Add(new MUHoseManager.HoseSetup
                {
                    hoseType = MUHoseType.MainReservoir,
                    leftPosition = mainReservoirLeft,
                    rightPosition = mainReservoirRight,
                    hoseMeshPrefab = hoseMeshPrefab,
                    gladhandPrefab = gladhandPrefab,
                    hoseProfile = mainHoseProfile
                });
            }
        }
    }
}
