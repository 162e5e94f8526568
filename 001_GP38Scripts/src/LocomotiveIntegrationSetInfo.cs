using System.Collections.Generic;
using Track;
using UnityEngine;
using Model;
using Model.Physics;

/// <summary>
/// Logs the locomotives and car locations of the integration set this object's parent locomotive
/// belongs to, once at startup and again on demand.
/// </summary>
public class LocomotiveIntegrationSetInfo : MonoBehaviour
{
    private DieselLocomotive parentLocomotive;
    private IntegrationSet integrationSet;

    private void Start()
    {
        // Find the parent locomotive object
        parentLocomotive = GetComponentInParent<DieselLocomotive>();

        // Without a parent locomotive there is no set to read, so startup stops here and nothing
        // is logged.
        if (parentLocomotive == null)
        {
            Debug.LogError("This script must be attached to a child of a DieselLocomotive object.");
            return;
        }

        // Retrieve the IntegrationSet from the locomotive
        integrationSet = parentLocomotive.set;

        if (integrationSet == null)
        {
            Debug.LogError("Unable to find IntegrationSet for the locomotive.");
            return;
        }

        // Print the info to the console
        PrintIntegrationSetInfo();
    }

    /// <summary>
    /// Prints information about the locomotives and their locations in the IntegrationSet.
    /// </summary>
    private void PrintIntegrationSetInfo()
    {
        PrintLocomotivesInSet();
        PrintLocations();
    }

    /// <summary>
    /// Prints the names and IDs of all locomotives in the IntegrationSet.
    /// </summary>
    private void PrintLocomotivesInSet()
    {
        // Only diesel locomotives are listed, so the indices shown count locomotives, not
        // positions among all cars.
        List<DieselLocomotive> locomotives = new List<DieselLocomotive>();

        // Filter and add locomotives to the list
        foreach (var car in integrationSet.Cars)
        {
            if (car is DieselLocomotive locomotive)
            {
                locomotives.Add(locomotive);
            }
        }

        Debug.Log($"Locomotives in the IntegrationSet ({locomotives.Count}):");
        for (int i = 0; i < locomotives.Count; i++)
        {
            DieselLocomotive loco = locomotives[i];
            Debug.Log($"  [{i}] ID: {loco.id}, Display Name: {loco.DisplayName}");
        }
    }

    /// <summary>
    /// Prints the locations of all cars in the IntegrationSet.
    /// </summary>
    private void PrintLocations()
    {
        Debug.Log("Locations of cars in the IntegrationSet:");

        // Collect the location of each car
        List<Location> locations = new List<Location>();

        // One entry per car in set order, so index i here matches the i-th car, unlike the
        // locomotive-only indices above.
        foreach (var car in integrationSet.Cars)
        {
            locations.Add(car.LocationF);
        }

        for (int i = 0; i < locations.Count; i++)
        {
            Location loc = locations[i];
            Debug.Log($"  [{i}] Segment: {loc.segment.id}, Distance: {loc.Distance:F2}, End: {loc.end}");
        }
    }

    /// <summary>
    /// Forces an update of the IntegrationSet information.
    /// </summary>
    public void UpdateIntegrationSetInfo()
    {
        // Does not re-read the set; it relies on Start having found it, so calling it before Start
        // or after a failed lookup hits a null set.
        PrintIntegrationSetInfo();
    }
}
