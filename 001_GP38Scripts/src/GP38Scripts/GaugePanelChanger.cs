using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// Swaps one renderer between two assigned materials. Either material left unassigned is
    /// applied as null when selected.
    /// </summary>
    public class GaugePanelChanger : MonoBehaviour
    {
        public Material litMaterial;
        public Material defaultMaterial;

        private Renderer _renderer;

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            if (_renderer == null)
            {
                Debug.LogError("No Renderer component found on " + gameObject.name);
            }
        }

        /// <summary>
        /// Changes the material of the Renderer to the lit or default material.
        /// </summary>
        /// <param name="isLit">True to use the lit material; otherwise, the default material.</param>
        public void SetLit(bool isLit)
        {
            if (_renderer != null)
            {
                // Reading .material gives a per-renderer instance, so the logged name is the
                // instance's name rather than the shared asset's.
                _renderer.material = isLit ? litMaterial : defaultMaterial;
                Debug.Log("Gauge panel '" + gameObject.name + "' material changed to '" + _renderer.material.name + "'");
            }
        }
    }
}
