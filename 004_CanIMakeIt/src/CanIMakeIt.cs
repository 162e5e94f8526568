/*
 * Registers a console command that estimates whether the train coupled to the selected car can
 * climb a given grade. The plugin constructor logs a message and registers the command. The
 * command adds up the train's weight and each counted locomotive's tractive effort, with effort
 * reduced as the grade rises. It then reports the ratio of the two as a prediction. Tractive
 * effort comes from the steam or diesel locomotive definition.
 */
using KeyValue.Runtime;
using Model;
using Model.AI;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using Model.Physics;
using Railloader;
using RollingStock;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using UI.Console;
using UI.Map;
using UnityEngine;
using Car = Model.Car;

namespace CanIMakeIt {
    /// <summary>
    /// A plugin with its own internal singleton instance.
    /// </summary>
    /// <inheritdoc cref="SingletonPluginBase{T}"/>
    public class CanIMakeIt : SingletonPluginBase<CanIMakeIt> {
        internal static readonly ILogger logger = Log.ForContext<CanIMakeIt>();

        public CanIMakeIt(IModdingContext moddingContext) {
            logger.Information("I don't think you're gonna make it.");
            moddingContext.RegisterConsoleCommand(new CanIMakeItCommand());
        }
    }

    [ConsoleCommand("/canimakeit", "Check if the selected train can indeed make it.")]
    public class CanIMakeItCommand : IConsoleCommand {
        public string Execute(string[] components) {
            // The whole consist is reached from this one selected car through its coupled cars.
            Car? car = TrainController.Shared.SelectedCar;
            if (car == null) {
                return "No selected car.";
            }
            // With no argument the grade stays 0, giving flat-ground figures; negative values are
            // rejected.
            float grade = 0;
            if (components.Length > 1) {
                try {
                    grade = float.Parse(components[1]);
                    if (grade < 0) {
                        return $"{grade} is not a valid number greater than 0.";
                    }
                } catch (System.FormatException) {
                    return $"{components[1]} is not a valid number greater than 0.";

                }                
            }
            // The optional third argument is a comma-separated list of locomotives to leave out of
            // the tractive effort. Each entry must equal the reporting mark and road number joined
            // with no separator.
            List<string> ignoredCars = new();
            if (components.Length > 2) {
                string[] parts = components[2].Split(',');
                ignoredCars = new(parts.Length);
                ignoredCars.AddRange(parts);
            }
            var totalWeight = 0f;
            var totalTractiveEffort = 0f;
            foreach (var carInTrain in car.EnumerateCoupled()) {
                // Dividing by 2000 gives the figures the output labels as tons; every car's weight
                // counts, including the locomotives that are left out.
                totalWeight += carInTrain.Weight / 2000;
                var carIdent = carInTrain.Ident;
                var locomotive = carInTrain as BaseLocomotive;
                if (locomotive != null && !ignoredCars.Contains(carIdent.ReportingMark + carIdent.RoadNumber)) {
                    // The divisor is 9 on the flat and 29 at 1%, so a 36000 locomotive contributes
                    // 4000 at 0% but about 1241 at 1%.
                    totalTractiveEffort += TractiveEffort(locomotive.Definition) / (20 * grade + 9);
                }
            }
            // This is the percentage of available effort the train needs: 900 tons against 1241
            // gives about 72.5%. With no counted locomotives the divisor is 0, so the result is
            // infinite or NaN, and either fails the under-100 test.
            var power = (totalWeight / totalTractiveEffort) * 100;
            // A positive value is spare capacity and a negative value is the shortfall.
            var excessWeight = totalTractiveEffort - totalWeight;
            
            var prediction = "Helpers Needed!";
            if (power < 100) {
                prediction = "Good to Go!";
            }
            return $"{prediction}\n" +
                $"Weight: {Mathf.CeilToInt(totalWeight)} tons\n" +
                $"Tractive Effort: {Mathf.CeilToInt(totalTractiveEffort)} tons\n" +
                $"Grade: {grade}%\n" +
                $"Power Used: {power.ToString("0.00")}%\n" +
                $"Excess Weight: {Mathf.CeilToInt(excessWeight)} tons";
        }

        /// <summary>
        /// Uses a positive published steam figure as is, or otherwise computes one from
        /// two-cylinder geometry. Diesels use their starting value, and any other car gives 0.
        /// </summary>
        float TractiveEffort(CarDefinition definition) {
            var steamDefinition = definition as SteamLocomotiveDefinition;
            if (steamDefinition != null) {
                if (steamDefinition.PublishedTractiveEffort > 0) {
                    return steamDefinition.PublishedTractiveEffort;
                } else {
                    int cylinders = 2;
                    float pistonDiameterInches = steamDefinition.PistonDiameterInches;
                    float pistonStrokeInches = steamDefinition.PistonStrokeInches;
                    // 39.37008 converts the driver diameter from metres to inches.
                    float mainWheelDiameterInches = steamDefinition.Wheelsets[steamDefinition.MainDriverIndex].Diameter * 39.37008f;
                    float boilerHeatingSurfaceAreaSquareFeet = steamDefinition.TotalHeatingSurface;
                    float? tractiveEffortConstant = steamDefinition.PublishedTractiveEffort != 0 ? steamDefinition.PublishedTractiveEffort : null;
                    return TrainMath.TractiveEffort(new TrainMath.SteamEngineCharacteristics(cylinders, pistonDiameterInches, pistonStrokeInches, mainWheelDiameterInches, 
                                boilerHeatingSurfaceAreaSquareFeet, tractiveEffortConstant), 0,steamDefinition.MaximumBoilerPressure);
                }
            }
            var dieselDefinition = definition as DieselLocomotiveDefinition;
            if (dieselDefinition != null) {
                return dieselDefinition.StartingTractiveEffort;
            }
            return 0f;
        }
    }
}
