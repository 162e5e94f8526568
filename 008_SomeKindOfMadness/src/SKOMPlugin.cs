/*
 * Entry point of the mod. On construction it loads the saved Settings for its mod id, falling back
 * to defaults, and applies the Harmony patches in this assembly. The static Settings instance is
 * read by the patches on each call, so changes in the mod tab take effect at once, but they are
 * written to storage only when the tab closes. Only the host sees the controls.
 */
using UI.Builder;
using UI.CompanyWindow;
using HarmonyLib;
using Model;
using Model.Ops;
using Railloader;
using Game.State;
using System.ComponentModel.Design;
using Model.Definition.Data;
using TMPro;
using UI.Common;
using Railloader.Compatibility;

namespace SomeKindOfMadness;

public class SKOMPlugin : SingletonPluginBase<SKOMPlugin>, IModTabHandler
{
    private readonly IModDefinition self;
    private readonly IModdingContext moddingContext;

    /// <summary>
    /// Static so the patch classes can read it without an instance; assigned in the constructor.
    /// </summary>
    internal static Settings Settings { get; private set; }

    public SKOMPlugin(
        IModDefinition self,
        IModdingContext moddingContext
    ) : base()
    {
        this.self = self;
        this.moddingContext = moddingContext;

        Settings = this.moddingContext.LoadSettingsData<Settings>(self.Id) ?? new Settings();

        // The mod id doubles as the Harmony id; PatchAll applies every class in this assembly
        // marked with HarmonyPatch.
        var harmony = new Harmony(self.Id);
        harmony.PatchAll(this.GetType().Assembly);
    }

    public void ModTabDidOpen(UIPanelBuilder builder)
    {
        // No need to continue...
        if (!StateManager.IsHost)
        {
            builder.AddLabel("Settings are only available for the host.");
            return;
        }

        // A reroute is attempted when the roll falls below this value, so the slider is the
        // attempt chance, shown as a whole percentage, e.g. 0.25 as 25%.
        builder.AddField(
            "Intra Chance",
            builder.AddSlider(
                () => Settings.InterContractChance,
                () => $"{Settings.InterContractChance * 100f:0}%",
                (s) => Settings.InterContractChance = s,
                0f,
                1f
            )
        );
        Help("Specifies the chance that a car will be re-routed internally by rolling a dice. This check will run before any other check.");

        builder.AddField(
            "Payment Multiplier",
            builder.AddSlider(
                () => Settings.PaymentMultiplier,
                () => $"{Settings.PaymentMultiplier * 100f:0}%",
                (s) => Settings.PaymentMultiplier = s,
                0f,
                2f
            )
        );
        Help("Specifies how much you are paid for intra-map-travels. You can use this to adjust the payout relative to normal distance-based pricing (as used with interchanges).");

        builder.AddField(
            "Allow Short Trips",
            builder.AddToggleCompat(
                () => Settings.AllowShortTrips,
                (s) => Settings.AllowShortTrips = s
            )
        );
        Help("If enabled, cars can be re-scheduled to basically the same industry.");

        // The 0..3 range tops out at the same factor of 3 that AllowOverfilling sets.
        builder.AddField(
            "Fill Factor",
            builder.AddSlider(
                () => Settings.IndustryFillFactor,
                () => $"{Settings.IndustryFillFactor * 100f:0}%",
                (s) => Settings.IndustryFillFactor = s,
                0f,
                3f
            )
        );
        Help("The percentage of cars already ordered or available at an industry before no more intra-routed cars will be sent to said industry. 0% means no cars will ever be sent; 100% means cars will be sent similar to normal interchange rules; and 200% means twice as many cars as normal interchange deliveries.");

        builder.AddField(
            "unBlock Origin",
            builder.AddToggleCompat(
                () => Settings.WhatIsThisBlockedYouAreTalkingAbout,
                (s) => Settings.WhatIsThisBlockedYouAreTalkingAbout = s
            )
        );
        Help("If enabled, 'Hostile' interchange blocking will be but a faint memory like that big happy golden retriever your uncle had when you were a kid. The kind that licks your hand and likes to cuddle.");

        builder.AddField(
            "Directionless",
            builder.AddToggleCompat(
                () => Settings.Directonless,
                (s) => Settings.Directonless = s
            )
        );
        Help("If enabled, outgoing cars are not necessarily bound to their interchange anymore.");

        // Adds the text as an unlabelled field at 70% font size plus a spacer, below the control
        // added just before it.
        void Help(string help)
        {
            builder.AddField(string.Empty, builder.AddLabel(help, t => t.fontSize *= 0.7f));
            builder.Spacer();
        }
    }

    public void ModTabDidClose()
    {
        // Settings edited while the tab was open are persisted here, under the mod id.
        this.moddingContext.SaveSettingsData(self.Id, Settings);
    }
}
