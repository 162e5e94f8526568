/*
 * Writes diagnostic listings to the Unity console. These cover asset pack catalogs in the internal
 * and external store locations, the prefabs and profiles referenced by the shared TrainController,
 * and track node and segment counts from the shared track graph. PrintPrefabInfo is the public
 * entry point and runs the asset-pack section before the built-in section. Start does nothing, so
 * output appears only when PrintPrefabInfo is called.
 */
using AssetPack.Common;
using AssetPack.Runtime;
using Model;
using Model.Database;
using Model.Definition;
using System.Linq;
using UnityEngine;

public class PrefabDebugger : MonoBehaviour
{
    public void PrintPrefabInfo()
    {
        Debug.Log("=== PREFAB DEBUG INFO ===");

        // Print Asset Pack store contents
        PrintAssetPackPrefabs();

        // Print built-in game objects
        PrintBuiltInPrefabs();
    }

    /// <summary>
    /// Logs both base paths first, then tries each store in its own call, so an error in one
    /// location still lets the other be listed.
    /// </summary>
    private void PrintAssetPackPrefabs()
    {
        Debug.Log("\n=== ASSET PACK PREFABS ===");

        // Try to access both store locations
        var internalPath = AssetPackRuntimeStore.BasePathForLocation(AssetPackRuntimeStore.StoreLocation.Internal);
        var externalPath = AssetPackRuntimeStore.BasePathForLocation(AssetPackRuntimeStore.StoreLocation.External);

        Debug.Log($"Searching for prefabs in:\nInternal: {internalPath}\nExternal: {externalPath}");

        TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation.Internal);
        TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation.External);
    }

    /// <summary>
    /// Each TrainController reference is null-checked, and unset ones are skipped without a
    /// message.
    /// </summary>
    private void PrintBuiltInPrefabs()
    {
        Debug.Log("\n=== BUILT-IN GAME PREFABS ===");

        // TrainController prefabs
        var trainController = TrainController.Shared;
        if (trainController != null)
        {
            Debug.Log("\nTrainController Prefabs:");
            if (trainController.couplerPrefab != null) 
                Debug.Log($"Coupler Prefab: {trainController.couplerPrefab.name}");
            if (trainController.cutLeverPrefab != null) 
                Debug.Log($"Cut Lever Prefab: {trainController.cutLeverPrefab.name}");
            if (trainController.anglecockPrefab != null) 
                Debug.Log($"Anglecock Prefab: {trainController.anglecockPrefab.name}");
            if (trainController.oilPointPrefab != null) 
                Debug.Log($"Oil Point Prefab: {trainController.oilPointPrefab.name}");
            if (trainController.locomotiveMapIconPrefab != null) 
                Debug.Log($"Locomotive Map Icon Prefab: {trainController.locomotiveMapIconPrefab.name}");
            if (trainController.rollingProfile != null) 
                Debug.Log($"Rolling Profile: {trainController.rollingProfile.name}");
            if (trainController.wheelClackProfile != null) 
                Debug.Log($"Wheel Clack Profile: {trainController.wheelClackProfile.name}");

            // Try to access the prefab store directly
            var prefabStore = trainController.PrefabStore as  IPrefabStore;
            if (prefabStore != null)
            {
                Debug.Log("\nPrefab Store Contents:");
                Debug.Log("(PrefabStore exists but detailed content inspection requires additional implementation)");
            }
        }
        else
        {
            Debug.LogWarning("TrainController.Shared not found - cannot list built-in prefabs");
        }

        // Track Graph prefabs (if any)
        var trackGraph = Track.Graph.Shared;
        // A missing track graph skips this section silently, unlike a missing TrainController.
        if (trackGraph != null)
        {
            Debug.Log("\nTrack Graph Prefabs/Objects:");
            // Count() enumerates each collection through LINQ.
            Debug.Log($"Track Nodes: {trackGraph.Nodes.Count()}");
            Debug.Log($"Track Segments: {trackGraph.Segments.Count()}");
        }
    }

    private void TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation location)
    {
        try
        {
            // Opens the store under the fixed identifier "test1". The using declaration disposes
            // it when the try block ends, including when an exception leaves it.
            using var store = new AssetPackRuntimeStore("test1", location);
            var catalog = store.Catalog();
            
            Debug.Log($"\nPrefabs in {location} store:");
            // Each catalog entry is logged as its key and the name of its value.
            foreach (var item in catalog.assets)
            {
                Debug.Log($"Identifier: {item.Key}, Name: {item.Value.name}");
            }
            
            // Also print container objects if any
            var container = store.Container();
            // Container objects are listed only when the container exists and holds at least one
            // object.
            if (container != null && container.Objects != null && container.Objects.Count > 0)
            {
                Debug.Log($"\nContainer Objects in {location} store:");
                foreach (var obj in container.Objects)
                {
                    Debug.Log($"Container Item: {obj.Identifier}");
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure becomes a warning tagged with the location instead of stopping the debug
            // output.
            Debug.LogWarning($"Could not access {location} store: {ex.Message}");
        }
    }

    private void Start()
    {
    }
}
