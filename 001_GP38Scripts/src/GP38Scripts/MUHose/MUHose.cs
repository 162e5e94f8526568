using RollingStock;
using UnityEngine;

namespace GP38Scripts.MUHose
{
    /// <summary>The four multiple-unit air hoses carried at each end of a unit.</summary>
    public enum MUHoseType
    {
        MainBrakePipe,
        IndependentApplicationRelease,
        Actuating,
        MainReservoir
    }

    /// <summary>
    /// One multiple-unit hose built by MUHoseManager: its type, its side, the renderer that shows it
    /// and the hose profile it hangs by, from the point it is attached at.
    /// </summary>
    public class MUHose : MonoBehaviour
    {
        public MUHoseType hoseType;
        public bool isLeftSide;
        public MeshRenderer meshRenderer;
        public HoseProfile profile;

        /// <summary>The attachment point in the parent's space, where the hose's curve starts.</summary>
        public Vector3 AttachmentPoint { get; private set; }

        public void Configure(Vector3 attachmentPoint)
        {
            AttachmentPoint = attachmentPoint;
        }
    }
}
