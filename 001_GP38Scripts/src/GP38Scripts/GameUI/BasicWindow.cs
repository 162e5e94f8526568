/*
 * The static instance set in Awake is the window that Show opens for a car. Open points the window
 * at the car, resets the preset model to the car's own, makes sure the car has a ColorSyncManager,
 * and fills a fresh panel through BuildWindow. BuildWindow lays out the panel in order: the car's
 * name, the parts controls, the paint sections and the presets, then Close. The preset name, model
 * and load toggles live in fields, so the choices outlast a single build of the panel. Close
 * disposes the panel and forgets the car.
 */
using System.Collections.Generic;
using System.Linq;
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace GP38Scripts.GameUI
{
    /// <summary>
    /// The Build Shop window (kept on "{[GP38UI]}"), opened for one car by its inspector's "Build"
    /// button to customize locomotive parts, paint and presets. The parts are the controls each
    /// customization on the car (a LocomotivePartsUIBuilder) builds when it can customize the car;
    /// the paint is the car's colorizers by name (through the car's ColorSyncManager); the presets
    /// are GP38PresetManager's, listed per model.
    /// </summary>
    public class BasicWindow : MonoBehaviour
    {
        /// <summary>The window, made on the mod's first enable.</summary>
        private static BasicWindow instance;

        private Car car;
        private Window window;
        private UIPanel panel;
        private ColorSyncManager colorSync;
        private string presetName = "";
        private string presetModel;
        private bool loadParts = true;
        private bool loadPaint = true;

        private void Awake()
        {
            // The most recently awoken BasicWindow is the one Show uses.
            instance = this;
        }

        public static void Show(Car car)
        {
            // Show before any Awake only logs; nothing opens.
            if (instance == null)
            {
                Debug.LogError("BasicWindow: the Build Shop is not set up.");
                return;
            }
            instance.Open(car);
        }

        private void Open(Car car)
        {
            this.car = car;
            // Each opening starts the preset list at the car's own model, whatever model was
            // picked before.
            presetModel = ModelOf(car);
            // The car's existing ColorSyncManager is reused, or one is added, so the paint buttons
            // always have one.
            colorSync = car.GetComponent<ColorSyncManager>() ?? car.gameObject.AddComponent<ColorSyncManager>();
            // The Window component is added once and reused on later openings.
            window ??= gameObject.AddComponent<Window>();
            window.Title = "Build Shop";
            // The previous panel is disposed before a new one is populated, so opening again
            // replaces it.
            panel?.Dispose();
            panel = WindowCreatorHelper.Shared.PopulateWindow(window, BuildWindow);
            window.ShowWindow();
        }

        private static string ModelOf(Car car) => car.DefinitionInfo.Definition.ModelIdentifier;

        private void BuildWindow(UIPanelBuilder builder)
        {
            builder.AddLabel(car.DisplayName);
            colorSync.Initialize(car, builder);
            // Several customizations may add controls; those whose CanCustomize rejects the car
            // add none.
            foreach (var customization in car.GetComponentsInChildren<AbstractLocomotiveCustomization>())
            {
                if (customization.CanCustomize(car))
                {
                    customization.BuildCustomPartsUI(builder, car);
                }
            }
            BuildPaint(builder);
            BuildPresets(builder);
            builder.AddButton("Close", Close);
        }

        /// <summary>Each colorizer name's colour and link to the car colour; sync and copy to coupled cars.</summary>
        private void BuildPaint(UIPanelBuilder builder)
        {
            // There is one section per colorizer name, in the order the names are first found
            // among the car's children.
            var sections = car.GetComponentsInChildren<CustomColorizer>()
                .GroupBy(colorizer => colorizer.colorizerName)
                .Select(group => new PaintSection { Name = group.Key, Colorizers = group.ToList() })
                .ToList();
            // With no colorizers, neither the Paint section nor its sync buttons are added, and no
            // interval rebuild is set.
            if (sections.Count == 0)
            {
                return;
            }
            builder.AddSection("Paint");
            foreach (var section in sections)
            {
                // The first colorizer of a name supplies the colour shown for the whole group.
                var first = section.Colorizers[0];
                builder.AddField(section.Name, builder.AddInputField(first.GetCurrentColorString(car), hex =>
                {
                    // Text that is not a valid HTML colour is ignored, but the panel is still
                    // rebuilt.
                    if (ColorUtility.TryParseHtmlString(hex, out _))
                    {
                        first.SetColor(car, hex);
                    }
                    builder.Rebuild();
                }));
                builder.AddField($"{section.Name} Linked", builder.AddToggle(() => first.isLinkedToCarColor, linked =>
                {
                    // Linking calls LinkToCarColor on every colorizer of the name, while unlinking
                    // only clears each one's flag.
                    foreach (var colorizer in section.Colorizers)
                    {
                        if (linked)
                        {
                            colorizer.LinkToCarColor();
                        }
                        else
                        {
                            colorizer.isLinkedToCarColor = false;
                        }
                    }
                    builder.Rebuild();
                }));
            }
            builder.AddButton("Sync Linked to Base Color", colorSync.SyncSelectedPartsToBaseColor);
            builder.AddButton("Sync All to Base Color", colorSync.SyncAllPartsToBaseColor);
            builder.AddButton("Copy Paint to Coupled", () => car.CopyPaintSchemeToConnected(this));
            // Colours set later (a sync, a preset's paint) show on the next rebuild.
            builder.RebuildOnInterval(1f);
        }

        /// <summary>Save under a name; the presets of a model (the car's own, or another's), each loaded or deleted.</summary>
        private void BuildPresets(UIPanelBuilder builder)
        {
            builder.AddSection("Presets");
            builder.AddField("Preset Name", builder.AddInputField(presetName, name => presetName = name));
            builder.AddButton("Save Preset", () =>
            {
                // An empty name saves nothing.
                if (presetName.Length > 0)
                {
                    GP38PresetManager.SavePreset(car, presetName);
                }
                builder.Rebuild();
            });
            builder.AddField("Load Parts", builder.AddToggle(() => loadParts, on => loadParts = on));
            builder.AddField("Load Paint", builder.AddToggle(() => loadPaint, on => loadPaint = on));
            // The car's model is put first and duplicates are dropped, so the list always holds
            // it. For example, available ["GP38", "SD40"] on an SD40 gives ["SD40", "GP38"].
            // Because presetModel starts as the car's model, IndexOf finds it.
            var models = GP38PresetManager.GetAvailableLocomotiveModels().Prepend(ModelOf(car)).Distinct().ToList();
            builder.AddField("Model", builder.AddDropdown(models, models.IndexOf(presetModel), index =>
            {
                presetModel = models[index];
                builder.Rebuild();
            }));
            // Presets are listed alphabetically by name.
            var presets = GP38PresetManager.GetAvailablePresetsForModel(presetModel).OrderBy(name => name)
                .Select(name => new PresetSection { Name = name, Type = presetModel }).ToList();
            if (presets.Count == 0)
            {
                builder.AddLabel("No presets");
            }
            foreach (var preset in presets)
            {
                builder.AddButton($"Load {preset.Name}", () =>
                {
                    Load(preset);
                    builder.Rebuild();
                });
                // Delete is offered only for presets of the car's own model.
                if (preset.Type == ModelOf(car))
                {
                    builder.AddButton($"Delete {preset.Name}", () =>
                    {
                        GP38PresetManager.DeletePreset(car, preset.Name);
                        builder.Rebuild();
                    });
                }
            }
        }

        private void Load(PresetSection preset)
        {
            // A preset of the car's own model loads directly; a preset of another model goes
            // through LoadPresetFromModel.
            if (preset.Type == ModelOf(car))
            {
                GP38PresetManager.LoadPreset(car, preset.Name, loadParts, loadPaint);
            }
            else
            {
                GP38PresetManager.LoadPresetFromModel(car, preset.Type, preset.Name, loadParts, loadPaint);
            }
        }

        private void Close()
        {
            // The panel is disposed and set to null, so the next Open has none left to dispose.
            panel?.Dispose();
            panel = null;
            window.CloseWindow();
            car = null;
        }
    }
}
