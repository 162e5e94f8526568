/*
 * A game mod that puts randomly chosen graffiti decals on objects carrying a "Graffiti" component.
 * Load registers the component kind and its builder. It also loads every material from an asset
 * bundle next to the mod and keeps the one named "debug" apart from the random pool. When an
 * object is built, the builder reads the shared static settings and materials. It either adds a
 * decal projector by chance or, for debug components, adds a visible cube. Load must have filled
 * these statics before any Build runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MinoLor;
using Model;
using Model.ComponentBuilders;
using Model.Definition;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityModManagerNet;
using Component = Model.Definition.Component;

namespace BravarioGraffitiMod
{
    [ComponentAttribute(ComponentDefinitionMask.Grouping, ComponentLifetime.Persistent)]
    public class GraffitiComponent : Component
    {
        /// <summary>
        /// This kind string matches the name passed to AddNewComponent in Load.
        /// </summary>
        public override string Kind { get; } = "Graffiti";
        public bool Debug { get; set; } = false;
        /// <summary>
        /// The default 2 x 1 x 0.05 box is the decal's projection size and the debug cube's scale.
        /// </summary>
        public Vector3 Size { get; set; } = new Vector3(2, 1, 0.05f);
    }

    [ComponentBuilder]
    public class GraffitiComponentBuilder : IComponentBuilder
    {
        public Type ComponentType => typeof(GraffitiComponent);
        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (GraffitiComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, GraffitiComponent component)
        {
            try
            {
                Main.Logger.Log("Creating Decal");
                // The integer Range excludes its upper bound, so it yields 0 to 99. With a chance
                // of 50, rolls 0 to 49 pass, giving 50%. A chance of 0 never passes and 100 always
                // does. Debug components never get a decal.
                if (UnityEngine.Random.Range(0, 100) < Main.settings.graffitiChance && !component.Debug)
                {
                    var decal = ctx.GameObject.AddComponent<DecalProjector>();
                    // The projector stays disabled until it has a size and material.
                    decal.enabled = false;
                    decal.size = component.Size;
                    decal.pivot = Vector3.zero;
                    // For the default 2 x 1 size this is max(600, 200) = 600. A 10-wide decal gets
                    // 1000.
                    decal.drawDistance = Mathf.Max(600, Mathf.Max(component.Size.x, component.Size.y) * 100);
                    Main.Logger.Log("Adding Material");
                    // If the material pool is empty or was never loaded, this throws, and the
                    // catch below logs it.
                    decal.material = Main.graffitiMaterials[UnityEngine.Random.Range(0, Main.graffitiMaterials.Length)];
                    decal.enabled = true;
                }

                if (component.Debug)
                {
                    Main.Logger.Log("Creating Debug Cube");
                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube.transform.parent = ctx.GameObject.transform;
                    // The cube is parented first, then copies the parent's world pose. Its scale
                    // is therefore local to the parent.
                    cube.transform.position = ctx.GameObject.transform.position;
                    cube.transform.rotation = ctx.GameObject.transform.rotation;
                    cube.transform.localScale = component.Size;
                    // The collider is disabled so the cube is only visual.
                    cube.GetComponent<BoxCollider>().enabled = false;
                    cube.GetComponent<MeshRenderer>().material = Main.debugMaterial;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged here instead of leaving Build.
                Main.Logger.Log($"Graffiti Broke: {e}");
            }
        }
    }

    public static class Main
    {
        public static bool enabled;
        public static Settings settings;
        public static Material[] graffitiMaterials;
        public static Material debugMaterial;
        public static UnityModManager.ModEntry.ModLogger Logger;

        private static bool Load(UnityModManager.ModEntry modEntry)
        {
            // This is declared outside the try so the catch can undo any patches.
            Harmony harmony = null;

            settings = Settings.Load<Settings>(modEntry);
            modEntry.OnGUI = OnGUI;
            modEntry.OnSaveGUI = OnSaveGUI;
            modEntry.OnToggle = OnToggle;
            Logger = modEntry.Logger;

            try
            {
                harmony = new Harmony(modEntry.Info.Id);
                // This applies every Harmony patch declared in this assembly.
                harmony.PatchAll(Assembly.GetExecutingAssembly());

                LibraryOfStuff.AddNewComponent(typeof(Component), "Graffiti", typeof(GraffitiComponent), (IComponentBuilder)Activator.CreateInstance(typeof(GraffitiComponentBuilder)));

                modEntry.Logger.Log("Loading Assetbundle");
                modEntry.Logger.Log("Loading From: " + Path.Combine(modEntry.Path, "graffitimaterials.assets"));
                AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(modEntry.Path, "graffitimaterials.assets"));
                modEntry.Logger.Log("Loading Materials");
                graffitiMaterials = bundle.LoadAllAssets<Material>();
                foreach (Material material in graffitiMaterials)
                {
                    modEntry.Logger.Log(material.name);
                    // If several materials are named "debug", the last one wins. Only that one is
                    // removed below.
                    if (material.name == "debug")
                    {
                        debugMaterial = material;
                    }
                }

                List<Material> temp = graffitiMaterials.ToList();
                // If no "debug" material exists, debugMaterial is null, and Remove finds nothing
                // to remove.
                temp.Remove(debugMaterial);
                graffitiMaterials = temp.ToArray();
                modEntry.Logger.Log("Loading Complete");
            }
            catch (Exception ex)
            {
                modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
                // A failed load unpatches and returns false.
                harmony?.UnpatchAll(modEntry.Info.Id);
                return false;
            }

            return true;
        }

        static void OnGUI(UnityModManager.ModEntry modEntry)
        {
            settings.Draw(modEntry);
        }

        static void OnSaveGUI(UnityModManager.ModEntry modEntry)
        {
            settings.Save(modEntry);
        }

        static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            // This records the toggle state. Returning true accepts it.
            enabled = value;

            return true;
        }
    }

    public class Settings : UnityModManager.ModSettings, IDrawable
    {
        /// <summary>
        /// This 0–100 range lines up with the builder's 0–99 roll.
        /// </summary>
        [Draw("Chance for Graffiti", Min = 0, Max = 100)]
        public int graffitiChance = 50;

        public override void Save(UnityModManager.ModEntry modEntry)
        {
            // This passes this instance to the base class's static Save.
            Save(this, modEntry);
        }

        public void OnChange()
        {
        }
    }
}
