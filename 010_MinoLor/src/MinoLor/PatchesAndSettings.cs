/*
 * Adds Harmony patches that extend a train game's car definitions and running costs. After the
 * game deserializes its definition container, JSON edit files loaded by LibraryOfStuff are applied
 * to matching items, either edited in place or copied into new items, and those copies can be
 * edited or copied again. Other patches scale wear, oil, diesel, coal and water results by
 * multipliers read with LibraryOfStuff.GetAttributeComponent, and override top speed when a car
 * finishes setup. The remaining patches expose component groups in the car customize window, copy
 * group state to coupled cars, set the authorization needed to write group keys, and tell
 * ComponentGroupHandler when a detail model has finished configuring. The Settings class saves
 * through UnityModManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Game.AccessControl;
using Game.Notices;
using HarmonyLib;

using KeyValue.Runtime;
using Model;
using Model.Definition;
using Model.Definition.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using RollingStock;
using UI;
using UI.Builder;
using UI.CarCustomizeWindow;
using UI.Common;
using UI.Console.Commands;
using UI.Map;
using UnityEngine;
using UnityEngine.UI;
using UnityModManagerNet;
using static UnityModManagerNet.UnityModManager;
using Component = Model.Definition.Component;

namespace MinoLor
{

    /// <summary>
    /// Runs after ContainerSerialization.Deserialize and rewrites the returned container before the
    /// game uses it.
    /// </summary>
    [HarmonyPatch(typeof(ContainerSerialization), nameof(ContainerSerialization.Deserialize))]
    class ContainerSerializationDeserializePatch
    {
        /// <summary>
        /// The edit files are reloaded on every call, so each deserialized container is checked
        /// against the current set of definitions.
        /// </summary>
        static void Postfix(ref Container __result)
        { 
            LibraryOfStuff.LoadJsonDefinitions();
            try
            {
                // New items are collected here and appended only after the loop, because adding to
                // __result.Objects while enumerating it would throw.
                List<ContainerItem> itemsToAdd = new List<ContainerItem>();
                foreach (ContainerItem item in  __result.Objects)
                {
                    
                    // Edit files with clone set are gathered and applied only after every in-place
                    // edit for this item, so each clone starts from the fully edited item.
                    List<DefinitionEditorWrapper> cloneSubsOfCurrentItem = new List<DefinitionEditorWrapper>();
                    // An untouched copy is stored before any edit runs, and cloneDefault clones
                    // later start from it. For example, if one file renames "boxcar" and another
                    // clones it with cloneDefault, the clone does not get the new name.
                    if (!LibraryOfStuff.defaultItems.Contains(item))
                    {
                        LibraryOfStuff.defaultItems.Add(CloneItem(item));
                    }
                    // definitionIdentifiers lets items with no edit files skip the scan of
                    // newDefinitions.
                    if (LibraryOfStuff.definitionIdentifiers.Contains(item.Identifier))
                    {
                        foreach (DefinitionEditorWrapper newDefinition in LibraryOfStuff.newDefinitions)
                        {
                            
                            // Every edit file whose identifier matches is applied, in the order of
                            // newDefinitions, so two files that set the same field leave the value
                            // from the later one.
                            if (newDefinition.json.identifier == item.Identifier)
                            {
                                if (newDefinition.json.clone)
                                {
                                    cloneSubsOfCurrentItem.Add(newDefinition);
                                }
                                else
                                {
                                    LibraryOfStuff.myModEntry.Logger.Log("Applying edits to: " + item.Identifier + " from: "+ newDefinition.path);
                                    HandleDefinitioning(item, newDefinition.json.clone, newDefinition.json);
                                }
                            }
                        }

                        List<string> queueOfTargets = new List<string>();
                        
                        foreach (DefinitionEditorWrapper cloneWrapper in cloneSubsOfCurrentItem)
                        {
                            
                            // Each clone gets its own deep copy, so edits made for one clone file
                            // never reach the source item or the other clones.
                            var newItemUntouched = CloneItem(item);
                            if (cloneWrapper.json.cloneDefault)
                            {
                                // If several stored defaults share the identifier, the last one in
                                // defaultItems is the one used.
                                foreach (ContainerItem defaultItem in LibraryOfStuff.defaultItems)
                                {
                                    if (defaultItem.Identifier == cloneWrapper.json.identifier)
                                    {
                                        newItemUntouched = CloneItem(defaultItem);
                                    }
                                }
                            }
                            
                            // HandleDefinitioning changes the identifier only when isClone is
                            // true, which is the case for every wrapper in this list.
                            HandleDefinitioning(newItemUntouched, cloneWrapper.json.clone , cloneWrapper.json);
                            itemsToAdd.Add(newItemUntouched);
                            // Example: cloning "boxcar" with newIdentifier "boxcar_b" queues
                            // "boxcar_b", so edit files that target "boxcar_b" are applied to the
                            // clone in the loop below.
                            if (newItemUntouched.Identifier != item.Identifier) queueOfTargets.Add(newItemUntouched.Identifier);



                        }
                        // Clones can themselves be the target of further edit files. Identifiers
                        // are handled breadth-first, so a clone of a clone also gets its edits and
                        // clones. The queue grows as new clones are made and ends when no new
                        // identifier is produced: a clone that keeps its source's identifier (empty
                        // newIdentifier) is not queued again.
                        while (queueOfTargets.Count > 0)
                        {
                            // Queued identifiers that no edit file targets are only dequeued.
                            if (LibraryOfStuff.definitionIdentifiers.Contains(queueOfTargets[0]))
                            {
                                
                                // Clones made in this pass go into newItems and are added after
                                // the loop, because itemsToAdd is being enumerated.
                                List<ContainerItem> newItems = new List<ContainerItem>();
                                foreach (ContainerItem itemToClone in itemsToAdd)
                                {
                                    if (itemToClone.Identifier == queueOfTargets[0])
                                    {
                                        List<DefinitionEditorWrapper> cloneSubsOfCurrentSubclone = new List<DefinitionEditorWrapper>();
                                        foreach (DefinitionEditorWrapper newDefinition in LibraryOfStuff.newDefinitions)
                                        {
                                            if (newDefinition.json.identifier == itemToClone.Identifier)
                                            {
                                                if (newDefinition.json.clone)
                                                {
                                                    cloneSubsOfCurrentSubclone.Add(newDefinition);
                                                }
                                                else
                                                {
                                                    LibraryOfStuff.myModEntry.Logger.Log("Applying edits to: " + itemToClone.Identifier + " from: " + newDefinition.path);
                                                    HandleDefinitioning(itemToClone, newDefinition.json.clone, newDefinition.json);
                                                }
                                            }


                                        }

                                        // As with the original item, the clones of a clone are
                                        // built after all of its in-place edits.
                                        foreach (DefinitionEditorWrapper cloneWrapper in cloneSubsOfCurrentSubclone)
                                        {
                                            var newItemUntouched = CloneItem(itemToClone);
                                            LibraryOfStuff.myModEntry.Logger.Log("Cloning " + newItemUntouched.Identifier +" into "+ cloneWrapper.json.newIdentifier + " from: " + cloneWrapper.path);
                                            HandleDefinitioning(newItemUntouched, cloneWrapper.json.clone, cloneWrapper.json);
                                            newItems.Add(newItemUntouched);
                                            if (newItemUntouched.Identifier != itemToClone.Identifier) queueOfTargets.Add(newItemUntouched.Identifier);

                                        }
                                    }
                                    
                                    
                                }
                                
                                itemsToAdd.AddRange(newItems);
                            }
                            // The identifier is removed only after it has been processed, so
                            // entries that were added during processing stay in the queue.
                            queueOfTargets.RemoveAt(0);
                        }
                    }
                    

                }
                // An exception anywhere above skips this line, and then none of the clones are
                // added to the container.
                __result.Objects.AddRange(itemsToAdd);
                


            }
            catch (Exception ex)
            {
                // Any failure while applying or cloning is logged, and the container is returned
                // as it was after the last completed step.
                LibraryOfStuff.myModEntry.Logger.LogException("It Broke:", ex);
            }
        }
        /// <summary>
        /// Makes a deep copy by serializing the item to JSON and reading it back with the shared
        /// jsonSettings. A null result throws, which ends the whole pass.
        /// </summary>
        private static ContainerItem CloneItem(ContainerItem item)
        {
            return JsonConvert.DeserializeObject<ContainerItem>(JsonConvert.SerializeObject(item, LibraryOfStuff.jsonSettings), LibraryOfStuff.jsonSettings) ?? throw new Exception("Cloning Broke");
        }
        /// <summary>
        /// Applies one edit file to an item. Kind conversion comes first, then scalar fields, then
        /// component changes, then load slots. Each field is written only when the file holds a
        /// value other than its "unset" marker: an empty string, -1, -100 or 0. Because of this, a
        /// field cannot be set to its own marker value. A cast that fails throws, and the exception
        /// propagates to the caller.
        /// </summary>
        static void HandleDefinitioning(ContainerItem newDefinition,bool isClone, DefinitionEditorJsonObject newJson)
        {
            #region converting
            // Group mode only logs here, and it changes how components are handled further down.
            if (newJson.MakeComponentGroup)
            {
                LibraryOfStuff.myModEntry.Logger.Log("New Group ID: " + newJson.GroupID);
            }

            // Conversion runs before the locomotive-specific fields below, so that their
            // SteamLocomotiveDefinition casts can succeed. A definition that already has the
            // requested kind is left as it is.
            if (newJson.DefinitionKind != "")
            {
                if (newJson.DefinitionKind == "SteamLocomotive")
                {
                    if (newDefinition.Definition.Kind != "SteamLocomotive")
                    {
                        newDefinition.Definition = ConvertToSteamLocomotive((CarDefinition)newDefinition.Definition);
                    }
                }
                if (newJson.DefinitionKind == "DieselLocomotive")
                {
                    if (newDefinition.Definition.Kind != "DieselLocomotive")
                    {
                        newDefinition.Definition = ConvertToDiesel((CarDefinition)newDefinition.Definition);
                    }
                }
            }
            if (newJson.Archetype.HasValue)
            {
                ((CarDefinition)newDefinition.Definition).Archetype = newJson.Archetype.Value;
            }
            // The tender is set only when the definition is a steam locomotive at this point, and
            // it is skipped silently otherwise.
            if (newJson.tenderIdentifier != "")
            {
                if (newDefinition.Definition.Kind == "SteamLocomotive")
                {
                    ((SteamLocomotiveDefinition)newDefinition.Definition).TenderIdentifier = newJson.tenderIdentifier;
                }
            }
            // Only clones are renamed. An in-place edit keeps the identifier that other items and
            // edit files use to find it.
            if (newJson.newIdentifier != "" & isClone)
            {
                newDefinition.Identifier = newJson.newIdentifier;
            }

            if (newJson.name != "")
            {
                newDefinition.Metadata.Name = newJson.name;
            }

            if (newJson.CarType != "")
            {
                ((CarDefinition)newDefinition.Definition).CarType = newJson.CarType;
            }
            if (newJson.description != "")
            {
                newDefinition.Metadata.Description = newJson.description;
            }
            // If the CarDefinition cast throws, the same value is written through a
            // DieselLocomotiveDefinition cast instead.
            if (newJson.truckIdentifier != "")
            {
                try
                {
                    ((CarDefinition)newDefinition.Definition).TruckIdentifier = newJson.truckIdentifier;
                }
                catch
                {
                    ((DieselLocomotiveDefinition)newDefinition.Definition).TruckIdentifier = newJson.truckIdentifier;
                }
            }
            // Uses -1 as the "unset" marker, and falls back to a second cast in the same way as
            // the truck identifier above.
            if (newJson.truckSeperation != -1f)
            {
               try
                {
                    ((CarDefinition)newDefinition.Definition).TruckSeparation = newJson.truckSeperation;
                }
               catch
                {
                    ((DieselLocomotiveDefinition)newDefinition.Definition).TruckSeparation = newJson.truckSeperation;
                }
            
            }
            if (newJson.baseRoadNumber != "")
            {
                
                ((CarDefinition)newDefinition.Definition).BaseRoadNumber = newJson.baseRoadNumber;
            }
            if (newJson.price != -1)
            {
                ((CarDefinition)newDefinition.Definition).BasePrice = newJson.price;
            }
            // This field and the steam fields after it cast to SteamLocomotiveDefinition without
            // checking the kind, so setting them on any other kind throws.
            if (newJson.positionTail != -100f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).PositionTail = newJson.positionTail;
            }
            if (newJson.PistonDiameterInches != 0f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).PistonDiameterInches = newJson.PistonDiameterInches;
            }
            if (newJson.PistonStrokeInches != 0f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).PistonStrokeInches = newJson.PistonStrokeInches;
            }
            if (newJson.MaximumBoilerPressure != 0f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).MaximumBoilerPressure = newJson.MaximumBoilerPressure;
            }
            if (newJson.TotalHeatingSurface != 0f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).TotalHeatingSurface = newJson.TotalHeatingSurface;
            }
            if (newJson.WeightOnDrivers != 0f)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).WeightOnDrivers = newJson.WeightOnDrivers;
            }
            // A weightEmpty of 0 means unset, so an edit file cannot set the weight to zero.
            if (newJson.weightEmpty != 0)
            {
                ((CarDefinition)newDefinition.Definition).WeightEmpty = newJson.weightEmpty;
            }
            if (newJson.publishedTractiveEffort != -1)
            {
                ((SteamLocomotiveDefinition)newDefinition.Definition).PublishedTractiveEffort = newJson.publishedTractiveEffort;
            }
            #endregion

            #region "Add/Remove Components"
            // Removals are gathered first and applied after enumeration, because removing from
            // Components while iterating it would throw.
            List<Component> componentsToRemove = new List<Component>();
            List<Component> componentsToAdd = new List<Component>();
            List<string> newComponents = new List<string>();
            List<string> removedComponents = new List<string>();
            // A removal matches on both Name and Kind, and every existing component that matches
            // is removed, not only the first.
            foreach (var component in newJson.removes)
            {
                foreach (Component existingComponent in newDefinition.Definition.Components)
                {
                    if (existingComponent.Name == component.name && existingComponent.Kind == component.kind)
                    {
                        componentsToRemove.Add(existingComponent);
                    }
                }
            }

            foreach (var component in newJson.adds)
            {
                // With replace set, existing components whose name and kind match the new
                // component are queued for removal, so the new one takes their place.
                if (component.replace)
                {
                    foreach (Component existingComponent in newDefinition.Definition.Components)
                    {
                        if (existingComponent.Name == component.component.Name && existingComponent.Kind == component.component.Kind)
                        {
                            componentsToRemove.Add(existingComponent);
                        }
                    }
                }

                componentsToAdd.Add(component.component);

            }

            // In group mode nothing is removed from the definition. The names are only recorded so
            // the group component can deactivate them.
            foreach (Component component in componentsToRemove)
            {
                if (!newJson.MakeComponentGroup)
                {
                    newDefinition.Definition.Components.Remove(component);
                }
                removedComponents.Add(component.Name);
            }
            // bulkAdds are appended after the replace check, so they never remove existing
            // components.
            componentsToAdd.AddRange(newJson.bulkAdds);
            // Example: with GroupID "g1", an added component named "Lamp" becomes "g1Lamp", and
            // that prefixed name is what the group activates.
            if (newJson.MakeComponentGroup)
            {
                foreach (Component component in componentsToAdd)
                {
                    component.Name = newJson.GroupID + component.Name;
                }
            }
            
            // Names are read after prefixing, so newComponents holds the names actually stored on
            // the definition.
            newDefinition.Definition.Components.AddRange(componentsToAdd);
            foreach (Component component in componentsToAdd)
            {
                newComponents.Add(component.Name);
            }

            // The group component records which components its toggle turns on and which it turns
            // off, with GroupName as the label and GroupID as the id.
            if (newJson.MakeComponentGroup)
            {
                ComponentGroupComponent groupComponent = new ComponentGroupComponent();
                groupComponent.Name = newJson.GroupName;
                groupComponent.id = newJson.GroupID;
                groupComponent.ActivateComponents = newComponents.ToArray();
                groupComponent.DeactivateComponents = removedComponents.ToArray();
                newDefinition.Definition.Components.Add(groupComponent);
            }
            #endregion

            #region Adding/Removing Load slots
            // A non-empty newLoads replaces the whole LoadSlots list. An empty array leaves the
            // existing slots untouched.
            if (newJson.newLoads.Length != 0)
            {
                ((CarDefinition)newDefinition.Definition).LoadSlots = newJson.newLoads.ToList<Model.Definition.Data.LoadSlot>();
            }
            
        }
        #endregion
        /// <summary>
        /// Builds a DieselLocomotiveDefinition from a CarDefinition's shared fields. A null input
        /// throws ArgumentNullException.
        /// </summary>
        static DieselLocomotiveDefinition ConvertToDiesel(CarDefinition car)
        {
            if (car == null) throw new ArgumentNullException(nameof(car));


            var result = new DieselLocomotiveDefinition();
            result.ModelIdentifier = car.ModelIdentifier;
            result.CarType = car.CarType;
            result.Archetype = car.Archetype;
            result.VisibleInPlacer = car.VisibleInPlacer;
            result.BasePrice = car.BasePrice;
            result.BaseRoadNumber = car.BaseRoadNumber;
            result.WeightEmpty = car.WeightEmpty;
            result.TruckIdentifier = car.TruckIdentifier;
            // LoadSlots and BrakeAnimations are copied into new lists. A null LoadSlots becomes an
            // empty list, while a null BrakeAnimations stays null.
            result.LoadSlots = (car.LoadSlots != null) ? new List<LoadSlot>(car.LoadSlots) : new List<LoadSlot>();
            result.TruckSeparation = car.TruckSeparation;
            result.Length = car.Length;
            result.CouplerHeight = car.CouplerHeight;
            result.AirHosePosition = car.AirHosePosition;
            result.BrakeAnimations = (car.BrakeAnimations != null) ? new List<AnimationReference>(car.BrakeAnimations) : null;
            result.MinimumCurveRadius = car.MinimumCurveRadius;
            // The Components list is assigned, not copied, so later component changes in
            // HandleDefinitioning act on the same list object.
            result.Components = car.Components;
            // A fixed starting tractive effort, since a car definition has no such value to copy.
            result.StartingTractiveEffort = 49500;
            return result;
        }
        /// <summary>
        /// Builds a SteamLocomotiveDefinition from a CarDefinition's shared fields and fills the
        /// steam-only fields with fixed values.
        /// </summary>
        public static SteamLocomotiveDefinition ConvertToSteamLocomotive(CarDefinition car)
        {
            if (car == null) throw new ArgumentNullException(nameof(car));

            var result = new SteamLocomotiveDefinition();
            result.ModelIdentifier = car.ModelIdentifier;
            result.CarType = car.CarType;
            result.Archetype = car.Archetype;
            result.VisibleInPlacer = car.VisibleInPlacer;
            result.BasePrice = car.BasePrice;
            result.BaseRoadNumber = car.BaseRoadNumber;
            result.WeightEmpty = car.WeightEmpty;
            result.TruckIdentifier = car.TruckIdentifier;
            result.LoadSlots = (car.LoadSlots != null)
                ? new List<LoadSlot>(car.LoadSlots)
                : new List<LoadSlot>();
            result.TruckSeparation = car.TruckSeparation;
            result.Length = car.Length;
            result.CouplerHeight = car.CouplerHeight;
            result.AirHosePosition = car.AirHosePosition;
            result.BrakeAnimations = (car.BrakeAnimations != null)
                ? new List<AnimationReference>(car.BrakeAnimations)
                : null;
            result.MinimumCurveRadius = car.MinimumCurveRadius;
            result.Components = car.Components;
            // The fixed steam values below apply only right after conversion. The steam fields
            // that HandleDefinitioning writes later in the same edit file replace them.
            result.PublishedTractiveEffort = 35000;
            result.PositionHead = 20f;
            result.PositionTail = 0;
            result.MainDriverIndex = 0;
            result.Wheelsets = new List<SteamLocomotiveDefinition.Wheelset>
            {
                new SteamLocomotiveDefinition.Wheelset()
                {
                    Offset = 5,
                    Length = 1.5f,
                    Diameter = 1.5f,
                    NumberOfAxles = 1,
                },
                new SteamLocomotiveDefinition.Wheelset()
                {
                    Offset = 10,
                    Length = 1.5f,
                    Diameter = 1.5f,
                    NumberOfAxles = 1,
                },
            };
            // Every converted locomotive is given this tender identifier unless the edit file sets
            // tenderIdentifier.
            result.TenderIdentifier = "default_tender";
            result.PistonDiameterInches = 24;
            result.PistonStrokeInches = 28;
            result.MaximumBoilerPressure = 200;
            result.TotalHeatingSurface = 3000;
            result.WeightOnDrivers = 160000;

            return result;
        }
    }
    
    /// <summary>
    /// Scales the wear that Car.WearForMovement returns by the car's Wear multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Car), nameof(Car.WearForMovement))]
    class WearForMovementHarmonyPatch
    {
        static void Postfix(Car __instance, ref float __result)
        {
            // Example: an original result of 0.02 with a Wear multiplier of 1.5 gives 0.03.
            float wearMultiplier = LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).Wear;
            __result *= wearMultiplier;
        }
    }

    /// <summary>
    /// Scales the oil use that Car.OilUseForMovement returns by the Oil multiplier from the car's
    /// definition components.
    /// </summary>
    [HarmonyPatch(typeof(Car), nameof(Car.OilUseForMovement))]
    class OilUseForMovementPatch
    {
        static void Postfix(Car __instance, ref float __result)
        {
            float oilMultiplier = LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).Oil;
            __result *= oilMultiplier;
        }
    }

    /// <summary>
    /// Patches the getter of PrimeMover.FuelConsumptionRate and scales its value by the Diesel
    /// multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Model.Physics.PrimeMover), nameof(Model.Physics.PrimeMover.FuelConsumptionRate), MethodType.Getter)]
    public static class DieselConsumptionRatePatch
    {
        public static void Postfix(Model.Physics.PrimeMover __instance, ref float __result)
        {
            try
            {
            
                // Reads the definition through the DieselLocomotive component on the same object.
                // If that component is missing, the exception is logged and the original rate is
                // returned.
                float dieselMultiplier = LibraryOfStuff.GetAttributeComponent(__instance.GetComponent<Model.DieselLocomotive>().Definition.Components).Diesel;
                __result *= dieselMultiplier;
            }
            catch (Exception ex)
            {
                LibraryOfStuff.myModEntry.Logger.Log($"Diesel broke: {ex}");
                LibraryOfStuff.myModEntry.Logger.Log(ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// Patches the getter of SteamEngine.CoalConsumptionRate and scales its value by the Coal
    /// multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Model.Physics.SteamEngine), nameof(Model.Physics.SteamEngine.CoalConsumptionRate), MethodType.Getter)]
    public static class CoalConsumptionRatePatch
    {
        public static void Postfix(Model.Physics.SteamEngine __instance, ref float __result)
        {
            try {
                // Frame 0 is this postfix and frame 1 is the patched getter, so frame 2 is the
                // caller. Only reads made from PeriodicUpdate are scaled, and every other caller
                // gets the original rate.
                if (new StackTrace().GetFrame(2).GetMethod().Name == "PeriodicUpdate")
                {
                    float coalMultiplier = LibraryOfStuff.GetAttributeComponent(__instance.GetComponent<Model.SteamLocomotive>().Definition.Components).Coal;
                    __result *= coalMultiplier;
                }
            
            }
            catch (Exception ex)
            {
                LibraryOfStuff.myModEntry.Logger.LogException(ex);;
            }
        }
    }

    /// <summary>
    /// Patches the getter of SteamEngine.WaterConsumptionRate and scales its value by the Water
    /// multiplier under the same caller check as the coal patch.
    /// </summary>
    [HarmonyPatch(typeof(Model.Physics.SteamEngine), nameof(Model.Physics.SteamEngine.WaterConsumptionRate), MethodType.Getter)]
    public static class WaterConsumptionRatePatch
    {
        public static void Postfix(Model.Physics.SteamEngine __instance, ref float __result, MethodBase __originalMethod)
        {
            try
            {
                // Works the same way as the coal check: the value is multiplied only when the
                // caller two frames up is named PeriodicUpdate.
                if (new StackTrace().GetFrame(2).GetMethod().Name == "PeriodicUpdate")
                {
                    float waterMultiplier = LibraryOfStuff.GetAttributeComponent(__instance.GetComponent<Model.SteamLocomotive>().Definition.Components).Water;
                    __result *= waterMultiplier;
                }

            }
            catch (Exception ex)
            {
                LibraryOfStuff.myModEntry.Logger.LogException(ex); ;
            }
        }
    }

    /// <summary>
    /// After setup, overrides the car's maxSpeedMph with the MaxSpeed attribute. A negative
    /// MaxSpeed leaves the game's value.
    /// </summary>
    [HarmonyPatch(typeof(Car), nameof(Car.FinishSetup))]
    public static class CarMaxSpeedPatch
    {
        public static void Postfix(Car __instance)
        {
            // A value of 0 passes this check and sets the top speed to zero.
            if (LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed >= 0)
            {
                __instance.maxSpeedMph = LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed;
            }
        }
    }
    /// <summary>
    /// Applies the same MaxSpeed override through SteamLocomotive.FinishSetup.
    /// </summary>
    [HarmonyPatch(typeof(SteamLocomotive), nameof(SteamLocomotive.FinishSetup))]
    public static class SteamMaxSpeedPatch
    {
        public static void Postfix(SteamLocomotive __instance)
        {
            if (LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed >= 0)
            {
                __instance.maxSpeedMph = LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed;
            }
        }
    }
    /// <summary>
    /// Applies the same MaxSpeed override through DieselLocomotive.FinishSetup.
    /// </summary>
    [HarmonyPatch(typeof(DieselLocomotive), nameof(DieselLocomotive.FinishSetup))]
    public static class DieselMaxSpeedPatch
    {
        public static void Postfix(DieselLocomotive __instance)
        {
            if (LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed >= 0)
            {
                __instance.maxSpeedMph = LibraryOfStuff.GetAttributeComponent(__instance.Definition.Components).MaxSpeed;
            }
        }
    }

    /// <summary>
    /// Adds a section of component group toggles to the basics tab of the car customize window,
    /// shown only when the car has a ComponentGroupHandler.
    /// </summary>
    [HarmonyPatch(typeof(UI.CarCustomizeWindow.CarCustomizeWindow), "BuildBasicsTab")]
    public static class ComponetGroupCustomizationWindowPatch
    {
        /// <summary>
        /// ____car is Harmony's injection of the window's private _car field.
        /// </summary>
        static void Postfix(UIPanelBuilder builder, Car ____car) 
        {
           ComponentGroupHandler handler = ____car.GetComponent<ComponentGroupHandler>();
            if (handler != null)
            {
                builder.AddSection("Lego's Component Groups", e =>
                {
                    foreach (string id in handler.AllGroupIDs())
                    {
                        
                        // Adds one toggle per group ID, labelled by GetNameForID. The toggle reads
                        // its state from the handler each time.
                        e.AddField(handler.GetNameForID(id), e.AddToggle(() => handler.IsComponentGroupActive(id), setactive =>
                        {
                            handler.SetComponentGroup(id, setactive);
                            // The new state is also stored in the car's KeyValueObject under the
                            // group ID, which is where CopyToCoupled later reads it from.
                            ____car.KeyValueObject[id] = setactive;
                        }));
                    }
                });
            }
           

        }
       
    }
    /// <summary>
    /// Makes the car customize window resizable by setting its Window component's private
    /// _resizable field after Awake.
    /// </summary>
    [HarmonyPatch(typeof(CarCustomizeWindow), "Awake")]
    class CarCustomizaionWindowResizePatch
    {
        static void Postfix(CarCustomizeWindow __instance)
        {
            Window pwindow = __instance.GetComponent<Window>();
            Traverse windowTraverse = Traverse.Create(pwindow);

            windowTraverse.Field("_resizable").SetValue(true);
        }
    }
    /// <summary>
    /// After the window copies settings to coupled cars, also copies the car's component group
    /// states.
    /// </summary>
    [HarmonyPatch(typeof(CarCustomizeWindow), "CopyToCoupled")]
    class CarCustomizeWindowCopyToCoupled
    {
        static void Postfix(Car ____car)
        {
            try
            {
                // Cars without a ComponentGroupHandler are skipped.
                if (____car.TryGetComponent<ComponentGroupHandler>(out var handler))
                {
                    // Walks the coupled cars from logical end A. Only cars owned by the player are
                    // changed.
                    foreach (var car in ____car.EnumerateCoupled(Car.LogicalEnd.A))
                    {
                        if (car.IsOwnedByPlayer)
                        {
                            foreach (var id in handler.AllGroupIDs())
                            {
                                // A group is copied only if the target car already has a key for
                                // that group ID. The stored value is cast to bool.
                                if (car.KeyValueObject.Keys.Contains(id))
                                {
                                    car.GetComponent<ComponentGroupHandler>().SetComponentGroup(id, (bool)____car.KeyValueObject[id]);
                                }

                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                LibraryOfStuff.myModEntry.Logger.Log("Copy to Copy broke: "+ex.Message+"\n"+ex.StackTrace);
            }
        }
    }

    #region airbrake duplicate problem solver

    /// <summary>
    /// Declares a reverse patch, so RegisterHelper becomes a callable copy of
    /// DecalProjectorHelper.SetDecalRegistered and its empty body here is replaced.
    /// </summary>
    [HarmonyPatch]
    public class DecalHelperPatch
    {
        [HarmonyPatch(typeof(Effects.Decals.DecalProjectorHelper), nameof(Effects.Decals.DecalProjectorHelper.SetDecalRegistered))]
        [HarmonyReversePatch]
        public static void RegisterHelper(object instance, bool registered) { }
    }

    /// <summary>
    /// Changes the authorization the game asks for when a car property is written.
    /// </summary>
    [HarmonyPatch(typeof(Car), "AuthorizationRequirementForPropertyWrite")]
    public static class CarAuthCheckPatch
    {
        public static void Postfix(string key, ref AuthorizationRequirementInfo __result, Car __instance)
        {
            if (__instance.TryGetComponent<ComponentGroupHandler>(out var handler) && handler.AllGroupIDs().Contains(key))
            {
                // Writes to keys that are component group IDs of this car require LeadPartner. All
                // other keys keep the game's requirement.
                __result = AuthorizationRequirement.LeadPartner;
            }
        }
    }

    
    /// <summary>
    /// Patches the MoveNext method of DetailModelController's nested Configure iterator, which is
    /// found by reflection.
    /// </summary>
    [HarmonyPatch]
    class DetailModelConditionPatch
    {
        /// <summary>
        /// Picks the first non-public nested type whose name contains "Configure" and takes its
        /// MoveNext method. If none is found, it throws and the patch is not applied.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            var method = typeof(DetailModelController).GetNestedTypes(BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.Contains("Configure"))
                ?.GetMethod("MoveNext", BindingFlags.NonPublic | BindingFlags.Instance);

            if (method == null) throw new Exception("No Method Found");
            return method;
        }

	    /// <summary>
	    /// Runs after every MoveNext step, not only the last one.
	    /// </summary>
	    public static void Postfix(object __instance)
	    {
	        // "<>1__state" is the iterator's state field. A value of -1 means the Configure
	        // enumerator has run to completion, so the detail model is fully loaded before the
	        // handler is told.
	        var stateField = __instance.GetType().GetField("<>1__state", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	        if (stateField != null && (int)stateField.GetValue(__instance) == -1)
	        {
	            // "<>4__this" holds the DetailModelController that started the iterator. The
	            // handler is found by looking up the parent hierarchy, and the call is skipped if
	            // there is no handler.
	            var thisField = __instance.GetType().GetField("<>4__this");
	            if (thisField != null && thisField.GetValue(__instance) != null)
	            {
	                ((DetailModelController)thisField.GetValue(__instance)).GetComponentInParent<ComponentGroupHandler>()?.DetailModelLoaded();
	            }
	        }
	    }
    }

    #endregion

    /// <summary>
    /// The mod's settings type for UnityModManager. It holds no fields of its own.
    /// </summary>
    public class Settings : ModSettings, IDrawable
    {
        /// <summary>
        /// Passes this instance to the static ModSettings.Save helper, which writes it for the
        /// given mod entry.
        /// </summary>
        public override void Save(UnityModManager.ModEntry modEntry)
        {
            Save(this, modEntry);
        }

        /// <summary>
        /// Required by IDrawable. It has no body, so changes made in the settings UI trigger
        /// nothing here.
        /// </summary>
        public void OnChange() { }
    }
}
