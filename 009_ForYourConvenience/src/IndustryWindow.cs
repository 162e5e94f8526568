/*
 * Shows a resizable window that lists industries with at least one supported component, then the
 * selected industry's components, then rates, storage and per-car fill estimates for the selected
 * component. Two Harmony reverse patches give access to the game's private storage-limit and
 * car-enumeration methods. The window object and both list selections are static, so they survive
 * reopening. The car fill history is recreated on each Show call and shared by that population's
 * rebuilds. Per-day rates are scaled with RateToValue and printed with FormatUnit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Game;
using Model;
using Model.Ops;
using Model.Ops.Definition;
using Model.Definition.Data;
using Track;
using UI.Builder;
using UI.Common;
using UI.Conductor;
using UI;
using UI.Map;
using UnityEngine;
using Railloader;
using Railloader.Compatibility;

namespace ForYourConvenience;

[HarmonyPatch]
internal static class IndustryWindow
{
	/// <summary>
	/// Static, so the chosen industry and component stay selected between openings; the strings are
	/// identifiers used as the first selection.
	/// </summary>
	static UI.Builder.UIState<string> selectedIndustry = new UI.Builder.UIState<string>("whittier-sawmill");
	static UI.Builder.UIState<string> selectedComponent = new UI.Builder.UIState<string>("whittier-sawmill.so12");
	/// <summary>
	/// Created on the first Show and reused afterwards.
	/// </summary>
	static Window window;

	/// <summary>
	/// Pairs a component with the context it was enumerated with, so the detail view can read that
	/// component's storage and time step.
	/// </summary>
	class ListCTX
	{
		public IndustryComponent Component { get; set; }
		public IIndustryContext Context { get; set; }
	}

	/// <summary>
	/// Reverse patch: Harmony replaces this stub body with a copy of the game's private method, so
	/// calls run the game's own MaxStorageForLoad rather than returning default.
	/// </summary>
	[HarmonyPatch(typeof(FormulaicIndustryComponent), "MaxStorageForLoad")]
	[HarmonyReversePatch]
	static float MaxStorageForLoad(FormulaicIndustryComponent __instance, Load load) => default;

	/// <summary>
	/// Same reverse-patch technique for the component's car enumeration.
	/// </summary>
	[HarmonyPatch(typeof(IndustryComponent), "EnumerateCars")]
	[HarmonyReversePatch]
	static IEnumerable<IOpsCar> EnumerateCars(IndustryComponent __instance, IIndustryContext ctx, bool requireWaybill = false) => default;

	/// <summary>
	/// Turns a per-day rate into the amount for dt seconds: with dt = 3600, a rate of 240 per day
	/// gives 3600/86400 × 240 = 10. Callers label the result "/h", which matches when dt is 3600.
	/// </summary>
	static float RateToValue(float rate, float dt)
	{
		float fractionOfDay = dt / 86400f;
		return fractionOfDay * rate;
	}

	static string GetSectionForIndustry(Industry industry)
	{
		// Progression-disabled is checked first, so an industry that is both progression-disabled
		// and inactive lands in that section.
		if (industry.ProgressionDisabled)
			return "Progression Disabled";
		if (!industry.isActiveAndEnabled)
			return "Disabled";
		return "Enabled";
	}

	static string GetSectionForIndustryComponent(IndustryComponent industry)
	{
		if (industry.ProgressionDisabled)
			return "Progression Disabled";
		if (!industry.isActiveAndEnabled)
			return "Disabled";
		return "Enabled";
	}

	/// <summary>
	/// Lists waybilled cars that are empty or carry the load, fullest first, with an estimated time
	/// to full. The first time a car is seen with cargo, its time and amount go into cargoValues as
	/// a baseline, and later rebuilds extrapolate linearly from it. Example: a baseline of 20 taken
	/// 600 s ago, now 30 of 50, gives progress 10, periodsLeft (50-30)/10 = 2, so full in 2 × 600 =
	/// 1200 s.
	/// </summary>
	static void AddCarList(IndustryComponent component, Load load, IIndustryContext context, Dictionary<IOpsCar, (GameDateTime time, float amount)> cargoValues, UIPanelBuilder builder)
	{
		builder.AddSection("Cars",
		                   @as =>
		                   {
				                   foreach (IOpsCar item in EnumerateCars(component, context, requireWaybill: true).Where(s => s.IsEmptyOrContains(load)).OrderByDescending(p => p.QuantityOfLoad(load).quantity))
				                   {
					                   string est = "no est.";
					                   (float amount, float max) = item.QuantityOfLoad(load);
					                   if (cargoValues.TryGetValue(item, out var oldValue))
					                   {
						                   float progress = amount - oldValue.amount;
						                   // Needs real growth since the baseline; no change or a
						                   // drop gives no estimate and also avoids dividing by
						                   // zero.
						                   if(progress > float.Epsilon)
						                   {
						                        double ago = TimeWeather.Now.TotalSeconds - oldValue.time.TotalSeconds;
						                        float periodsLeft = (max - amount) / progress;
						                        est = GameDateTimeInterval.IntervalString(context.Now, TimeWeather.Now.AddingSeconds((float)(periodsLeft * ago)), GameDateTimeInterval.Style.Full);
						                   }
						                   else
						                   {
						                        est = "no est.";
						                   }
					                   }
					                   else if (amount > 0f)
					                   {
						                   // The baseline is written only when the car is not yet
						                   // in the dictionary, so estimates span the whole time
						                   // since the car was first seen with cargo.
						                   cargoValues[item] = (context.Now, amount);
						                   est = "no est.";
					                   }
					                   else
					                   {
						                   // Cars not yet recorded that hold nothing show as empty
						                   // and get no baseline.
						                   est = "empty";
					                   }

					                   @as.AddField(item.DisplayName, $"{FormatUnit(amount, load, addUnit: false)}/{FormatUnit(max, load, addUnit: true)} ({amount * 100f / max:0.0}%; {est})");
				                   }
				                   // Rebuilds this section every 5 seconds so amounts and
				                   // estimates update while the window is open.
				                   @as.RebuildOnInterval(5f);
		                   });
	}

	static bool IsSupported(IndustryComponent s)
	{
		// Only these four component types get a detail view; industries with none of them among
		// their visible components are not listed.
		return s is IndustryLoader or IndustryUnloader or FormulaicIndustryComponent or TeleportLoadingIndustry;
	}

	public static void Show()
	{
		var uiHelper = FYCPlugin.Shared.UIHelper;
		if (window == null)
		{
		    window = uiHelper.CreateWindow(1200, 800);
			window.Title = "myIndustry Solutions Access Panel 2027 Enterprise Edition (Trial Version expired; contact Sales)";
			window.SetResizable(new UnityEngine.Vector2(800f, 200f), new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
		}
		// Created on each Show call and captured by the closures below, so fill baselines persist
		// across rebuilds but start over when Show runs again.
		Dictionary<IOpsCar, (GameDateTime time, float amount)> cargoValues = new();
		uiHelper.PopulateWindow(window, (UIPanelBuilder builder) =>
		{
			// Each item is keyed by identifier, grouped by GetSectionForIndustry, and sorted by
			// section and then by name.
			var availableIndustries = Model.Ops.OpsController.Shared.AllIndustries.Where(s => s.VisibleComponents.Any(IsSupported))
								                                                  .Select(s => new UIPanelBuilder.ListItem<Industry>(s.identifier, s, GetSectionForIndustry(s), s.name))
								                                                  .OrderBy(s => s.Section)
								                                                  .ThenBy(s => s.Text)
								                                                  .ToList();
	        builder.AddListDetailCompat(availableIndustries, selectedIndustry, (builder, industry) =>
			{
				if(industry == null)
				{
					builder.AddLabel("Select an industry");
					return;
				}

				// Wraps each supported component and its context in a ListCTX item, sorted the
				// same way as the industry list.
				var availableComponents = industry.EnumerateComponentContexts(3600f)
	                           .Where(s => IsSupported(s.Item1))
	                           .Select(s => new ListCTX { Component = s.Item1, Context = s.Item2 })
	                           .Select(s => new UIPanelBuilder.ListItem<ListCTX>(s.Component.Identifier, s, GetSectionForIndustryComponent(s.Component), s.Component.DisplayName))
	                           .OrderBy(s => s.Section)
	                           .ThenBy(s => s.Text)
					           .ToList();
		        builder.AddListDetailCompat(availableComponents, selectedComponent, (builder, data) =>
				{
					if(data is null || data.Component == null)
					{
						builder.AddLabel("Select a component");
						return;
					}
	                // Contract multiplier scaled to this context's time step; the formulaic branch
	                // uses it to turn units per day into per-step amounts.
	                float multi = RateToValue(industry.GetContractMultiplier(), data.Context.DeltaTime);
	                IndustryComponent component = data.Component;
	                IIndustryContext context = data.Context;

	                // Refreshes the whole detail view every 10 seconds.
	                builder.RebuildOnInterval(10f);

	                if (component is IndustryLoader industryLoader)
	                {
		                float contractMultiplier = industry!.GetContractMultiplier();
		                float rate = industryLoader.productionRate * contractMultiplier;
		                float loadRate = industryLoader.carLoadRate * contractMultiplier;
		                builder.AddSection("Loader",
		                                   @as =>
		                                   {
			                                   @as.AddField("Load", industryLoader.load.description).Height(18f);
			                                   @as.AddField("Production Rate", FormatUnit(RateToValue(rate, context.DeltaTime), industryLoader.load) + "/h").Height(18f);
			                                   @as.AddField("Car Load Rate", FormatUnit(RateToValue(loadRate, context.DeltaTime), industryLoader.load) + "/h").Height(18f);
			                                   @as.AddField("Storage", FormatUnit(context.QuantityInStorage(industryLoader.load), industryLoader.load, addUnit: false) + "/" + FormatUnit(industryLoader.maxStorage, industryLoader.load)).Height(18f);
		                                   });
		                AddCarList(industryLoader, industryLoader.load, context, cargoValues, builder);
	                }
	                else if(component is TeleportLoadingIndustry tele)
	                {
		                float contractMultiplier = industry!.GetContractMultiplier();
		                float rate = contractMultiplier * tele.productionRate;
		                builder.AddSection("Teleporting Loader",
		                                   @as =>
		                                   {
			                                   @as.AddField("Load", tele.load.description).Height(18f);
			                                   @as.AddField("Rate", FormatUnit(RateToValue(rate, context.DeltaTime), tele.load) + "/h").Height(18f);
			                                   @as.AddField("Storage", FormatUnit(context.QuantityInStorage(tele.load), tele.load, addUnit: false) + "/" + FormatUnit(tele.maxStorage, tele.load)).Height(18f);
			                                   // Converts the load period from seconds to whole
			                                   // minutes, rounding up, so 90 s shows as 2 minutes.
			                                   @as.AddField("Load Period", GameDateTimeInterval.DeltaStringMinutes(UnityEngine.Mathf.CeilToInt(tele.carLoadPeriod / 60f), GameDateTimeInterval.Style.Full)).Height(18f);
		                                   });

		                AddCarList(tele, tele.load, context, cargoValues, builder);
	                }
	                else if (component is IndustryUnloader unloader)
	                {
		                float contractMultiplier = industry!.GetContractMultiplier();
		                builder.AddSection("Unloader",
		                                   @as =>
		                                   {
			                                   @as.AddField("Load", unloader.load.description).Height(18f);
			                                   @as.AddField("Consumption Rate", FormatUnit(RateToValue(contractMultiplier * unloader.storageConsumptionRate, context.DeltaTime), unloader.load) + "/h").Height(18f);
			                                   @as.AddField("Car Unload Rate", FormatUnit(RateToValue(contractMultiplier * unloader.carUnloadRate, context.DeltaTime), unloader.load) + "/h");
			                                   // Here the rates and the displayed storage capacity
			                                   // are both scaled by the contract multiplier.
			                                   @as.AddField("Storage", FormatUnit(context.QuantityInStorage(unloader.load), unloader.load, addUnit: false) + "/" + FormatUnit(contractMultiplier * unloader.maxStorage, unloader.load)).Height(18f);
		                                   });
		                AddCarList(unloader, unloader.load, context, cargoValues, builder);
	                }
	                else if (component is FormulaicIndustryComponent form)
	                {
		                // An output's score is the share of one step's production that still fits:
		                // capacity 100, stored 80, production 40 gives (100-80)/40 = 0.5. Zero
		                // production scores 0.
		                var output = form.outputTerms.Select(term =>
		                             {
			                             float availableStorage = MaxStorageForLoad(form, term.load);
			                             float amount = context.QuantityInStorage(term.load);
			                             float value = term.unitsPerDay * multi;
			                             float score = value == 0 ? 0f : Mathf.Clamp01((availableStorage - amount) / value);
			                             var vals = new[] { $"Storage: {FormatUnit(amount, term.load, addUnit: false)}/{FormatUnit(availableStorage, term.load)} ({score * 100f:0.0}%)",
			                                                $"Production: {FormatUnit(value, term.load)}/h" };
			                             return (term.load, vals, score);
		                             }).ToList();

		                // An input's score is stored stock over one step's need, clamped to 1: 5
		                // stored against a need of 10 gives 0.5. Zero need scores 0.
		                var input = form.inputTerms.Select(term =>
		                            {
			                            float have = context.QuantityInStorage(term.load);
			                            float available = MaxStorageForLoad(form, term.load);
			                            float ask = term.unitsPerDay * multi;
			                            float score = ask == 0 ? 0f : Mathf.Clamp01(have / ask);
			                            var vals = new[] { $"Storage: {FormatUnit(have, term.load, addUnit: false)}/{FormatUnit(available, term.load)} ({have * 100f / available:0.0}%)",
			                                               $"Consumption: {FormatUnit(term.unitsPerDay * multi, term.load)}/h" };
			                            return (term.load, vals, score);
		                            }).ToList();

		                builder.AddSection("Outputs",
		                                   @as =>
		                                   {
		                                        foreach (var info in output)
		                                        {
		                                             for (int i = 0; i < info.vals.Length; ++i)
		                                             {
		                                                  @as.AddField(i == 0 ? info.load.description : string.Empty, info.vals[i]).Height(18f);
				                             }
		                                        }
		                                   });

		                builder.AddSection("Inputs",
		                                   @as =>
		                                   {
					                            foreach (var info in input)
					                            {
						                             for (int i = 0; i < info.vals.Length; ++i)
						                             {
							                             @as.AddField(i == 0 ? info.load.description : string.Empty, info.vals[i]).Height(18f);
						                             }
					                            }
		                                   });

		                builder.Spacer(5f);

		                // Both lists must be non-empty, because Min below throws on an empty
		                // sequence.
		                bool err = false;
		                if (input.Count == 0)
		                {
		                    builder.AddLabel("ERROR: Industry does not have any inputs?");
		                    err = true;
		                }
		                if (output.Count == 0)
		                {
		                    builder.AddLabel("ERROR: Industry does not have any outputs?");
		                    err = true;
		                }
		                if (err)
		                    return;

		                // The lowest score across all inputs and outputs sets the result, so one
		                // nearly full output or one starved input caps it.
		                float efficiency = Mathf.Min(input.Min(s => s.score), output.Min(s => s.score));
		                builder.AddLabel($"Result: {efficiency * 100f:0.0}% efficiency");
	                }
	                else
	                {
		                // Shows the component's full type name when none of the branches above
		                // match.
		                builder.AddLabel(component.GetType().FullName);
	                }
	        });
	    });
	});
		window.ShowWindow();
	}

	/// <summary>
	/// Pound loads show as 2000 lb tons, rounded up to a tenth: 4100 lb gives ceil(20.5) = 21,
	/// shown as 2.1 ton. Other units print one decimal with GetUnit's suffix. Passing addUnit false
	/// drops the suffix for the left side of "x/y" pairs.
	/// </summary>
	static string FormatUnit(float value, Load load, bool addUnit = true)
	{
		return load.units == LoadUnits.Pounds ? $"{Mathf.Ceil(value / 200f) / 10f:0.0}{(addUnit ? " ton" : string.Empty)}" : $"{value:0.0}{(addUnit ? GetUnit(load) : string.Empty)}";
	}

	static string GetUnit(Load load)
	{
		// Unitary loads use their own name as the unit; any other unit kind gets no suffix.
		return load.units switch
		{
			LoadUnits.Pounds => " lb",
			LoadUnits.Gallons => " gal",
			LoadUnits.Unitary => " " + load.name,
			_ => string.Empty,
		};
	}
}
