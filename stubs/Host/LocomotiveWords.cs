// Host words for the player's hand on the selected locomotive's cab (throttle, reverser) and its fuel; and what the
// cab shows and the player hears of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KeyValue.Runtime;
using Model;
using Model.AI;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>The cab's throttle writes the locomotive's key <c>throttle</c>, its lever 0..1: a diesel's notch 0..8
        /// (an eighth a notch), a steam locomotive's regulator 0..1.</summary>
        [HostWord("throttle")]
        private string Throttle(string value) => WithLocomotive(locomotive =>
        {
            // The cab's throttle lever takes no hand while it is switched off or refuses the player.
            if (locomotive.GetComponentInChildren<RollingStock.LocomotiveCabControlsHookup>()?.throttle is RollingStock.ContinuousControls.RadialAnimatedControl lever
                && !(lever.enabled && lever.CheckAuthorized()))
            {
                throw new ArgumentException("The throttle is locked.");
            }
            float position = locomotive is DieselLocomotive ? Math.Clamp(int.Parse(value, Invariant), 0, 8) / 8f : Math.Clamp(float.Parse(value, Invariant), 0f, 1f);
            locomotive.KeyValueObject.Set("throttle", Value.Float(position), SetValueOrigin.User);
        });

        /// <summary>The cab's reverser writes the locomotive's key <c>reverser</c>: a diesel's -1, 0 or 1 (by the sign
        /// given), a steam locomotive's cut-off -1..1.</summary>
        [HostWord("reverser")]
        private string Reverser(string value) => WithLocomotive(locomotive =>
        {
            float position = Math.Clamp(float.Parse(value, Invariant), -1f, 1f);
            locomotive.KeyValueObject.Set("reverser", Value.Float(locomotive is DieselLocomotive ? Math.Sign(position) : position), SetValueOrigin.User);
        });

        /// <summary>The fuel runs out ("empty") or the locomotive is refuelled ("full").</summary>
        [HostWord("fuel")]
        private string Fuel(string state) => WithLocomotive(locomotive => locomotive.HasFuel = state switch
        {
            "full" => true,
            "empty" => false,
            _ => throw new FormatException("fuel empty|full")
        });

        /// <summary>Runs a frame after the change, then shows the locomotive.</summary>
        private string WithLocomotive(Action<BaseLocomotive> change)
        {
            if (TrainController.Shared.SelectedLocomotive is not { } locomotive)
            {
                return "No locomotive selected.";
            }
            try
            {
                change(locomotive);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                return e.Message;
            }
            Engine.RunFrame();
            return Locomotive("");
        }

        /// <summary>The selected locomotive's cab readouts, its key values (what its lights and switches show), then each
        /// of its sound sources.</summary>
        [HostWord("loco")]
        private static string Locomotive(string _)
        {
            if (TrainController.Shared.SelectedLocomotive is not { } locomotive)
            {
                return "No locomotive selected.";
            }
            string controls = locomotive switch
            {
                DieselLocomotive diesel => string.Format(Invariant, "notch {0}, reverser {1}, {2:F0} rpm, {3:F0} A",
                    diesel.primeMover.notch, diesel.primeMover.reverser, diesel.primeMover.rpms, diesel.primeMover.amps),
                SteamLocomotive steam => string.Format(Invariant, "regulator {0:F2}, reverser {1:F2}", steam.engine.regulator, steam.engine.reverser),
                _ => ""
            };
            var mode = new AutoEngineerPersistence(locomotive.KeyValueObject).Orders.Mode;
            var lines = new List<string>
            {
                string.Format(Invariant, "{0}: {1}, {2:F1} mph, tractive effort {3:F0} lb, fuel {4}, autopilot {5}", locomotive.DisplayName,
                    controls, locomotive.VelocityMphAbs, locomotive.TractiveEffort, locomotive.HasFuel ? "yes" : "no", mode)
            };
            lines.Add(AirGauges(locomotive));
            lines.Add("  keys: " + string.Join(", ", locomotive.KeyValueObject.Keys.OrderBy(k => k, StringComparer.Ordinal)
                .Select(key => $"{key}={locomotive.KeyValueObject[key]}")));
            lines.AddRange(locomotive.GetComponentsInChildren<AudioSource>(true).Select(source => string.Format(Invariant, "  {0}: {1} {2}, pitch {3:F3}, volume {4:F3}",
                source.gameObject.name, source.clip?.name ?? "(no clip)", source.isPlaying ? "playing" : "stopped", source.pitch, source.volume)
                + (source.LastOneShot is { } shot ? ", played once " + shot.name : "")));
            return string.Join("\n", lines);
        }
    }
}
