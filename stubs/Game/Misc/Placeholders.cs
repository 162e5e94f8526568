// Stand-in placeholders for game types whose namespaces parts import; their members come with the parts that call them.
namespace RollingStock
{
    public class CarColorController : UnityEngine.MonoBehaviour
    {
        /// <summary>The player's saved colours.</summary>
        public System.Collections.Generic.List<UnityEngine.Color> palette = new();

        public event System.Action<CarColorScheme>? ColorSchemeChanged;

        /// <summary>Paints the car in the scheme kept under "_colorScheme".</summary>
        private void UpdateForColorScheme(KeyValue.Runtime.Value value) => ColorSchemeChanged?.Invoke(CarColorScheme.From(value));

        private System.IDisposable? _schemeObserver;

        /// <summary>Repaints whenever the car's "_colorScheme" key changes.</summary>
        private void Start() => _schemeObserver = GetComponentInParent<Model.Car>()?.KeyValueObject.Observe("_colorScheme", UpdateForColorScheme, false);

        private void OnDestroy() => _schemeObserver?.Dispose();
    }
}

