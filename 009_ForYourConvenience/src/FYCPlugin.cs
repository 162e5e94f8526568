/*
 * Acts as the mod's entry point. The constructor applies the assembly's Harmony patches and loads
 * saved settings. The mod tab then edits that same Settings object in place, so patches reading
 * FYCPlugin.Shared.Settings see changes straight away, and the settings are saved when the tab
 * closes. The tab also has a button that opens the industry window.
 */
using Railloader;
using HarmonyLib;
using UI.Builder;
using System;
using UnityEngine;
using Railloader.Compatibility;

namespace ForYourConvenience;

public class FYCPlugin : SingletonPluginBase<FYCPlugin>, IModTabHandler
{

     private readonly IModDefinition self;
     private readonly IModdingContext moddingContext;
     internal IUIHelper UIHelper { get; }

     internal Settings Settings { get; private set; }

     public FYCPlugin(IModDefinition self, IModdingContext moddingContext, IUIHelper uiHelper)
     {
          new Harmony(self.Id).PatchAll(GetType().Assembly);
          // Falls back to a fresh Settings, with every flag None, when loading yields null.
          Settings = moddingContext.LoadSettingsData<Settings>(self.Id) ?? new Settings();
          this.self = self;
          this.moddingContext = moddingContext;
          UIHelper = uiHelper;
     }

     public void ModTabDidOpen(UIPanelBuilder builder)
     {
          builder.AddSection("Map Settings",
               builder =>
               {
                    // Treats the setting as a whole value: on means exactly Caboose, and off
                    // resets every icon flag to None.
                    builder.AddField("Show Cabeese", builder.AddToggleCompat(() => Settings.CarIconMode == CarIconMode.Caboose,
                                                                             s => Settings.CarIconMode = (s ? CarIconMode.Caboose : CarIconMode.None)))
                                   .Tooltip("Show Cabeese", "Displays Cabeese on the map as icons similar to locomotives");
               });
          builder.AddSection("Car Tags", ShowCarTags);
          builder.AddButton("Inconveniently placed button", IndustryWindow.Show);
     }

     private void ShowCarTags(UIPanelBuilder builder)
     {
          // Builds a toggle for one bit of a flags enum through a ref-returning accessor, so the
          // lambdas write straight into the Settings field. Bits are combined as ulong because
          // generic Enum has no bitwise operators. For example, Mph|Loads is 3, and turning Loads
          // off gives 3 & ~2 = 1, which is Mph.
          RectTransform BoilerplateToggle<T>(EnumReference<T> refValue, T value) where T: Enum
          {
               return builder.AddToggleCompat(() => refValue().HasFlag(value),
                                        isEnabled =>
                                        {
                                             var flag = Convert.ToUInt64(refValue());
                                             if (isEnabled)
                                                  flag |= Convert.ToUInt64(value);
                                             else
                                                  flag &= ~Convert.ToUInt64(value);
                                             refValue() = (T)Enum.ToObject(typeof(T), flag);
                                        });
          }
          builder.AddField("Show mph", BoilerplateToggle(() => ref Settings.CarTagMode, CarTagMode.Mph))
                    .Tooltip("Show mph", "Displays the car's current speed in the tag");
          builder.AddField("Show loads", BoilerplateToggle(() => ref Settings.CarTagMode, CarTagMode.Loads))
                    .Tooltip("Show loads", "Displays the car's current load(s) in the tag");
     }

     private delegate ref T EnumReference<T>() where T : Enum;

     public void ModTabDidClose()
     {
          // Settings are persisted only here, so edits are saved when the tab closes.
          moddingContext.SaveSettingsData(self.Id, Settings);
     }
}
