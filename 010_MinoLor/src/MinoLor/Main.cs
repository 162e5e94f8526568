/*
 * Adds custom car components to the game through Harmony patches and a mod-manager entry point.
 * Each custom component type is registered with the JSON subtype reader, so definition files can
 * name it by its Kind, and with the component factory and car editor dropdown. Component groups
 * work like this: the builder queues each group component on a per-car ComponentGroupHandler. The
 * handler's Update then turns the queue into ComponentGroup objects, which show or hide named
 * child objects, driven by bool entries in the car's key-value store. LibraryOfStuff holds the
 * shared static state; its type, name and builder lists are parallel and index-aligned. Load
 * patches and registers before anything else. LoadJsonDefinitions gathers definition JSON from
 * every enabled mod's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Game.Progression;
using MinoLor;
using Model;
using Model.ComponentBuilders;
using Model.Definition;
using Model.Definition.Components;
using Model.Definition.Data;
using Model.Physics;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JsonSubTypes;
using Track;
using UI.Builder;
using UI.CarEditor;
using UI.Common;
using UnityEngine;
using UnityModManagerNet;
using Game.State;
using HarmonyLib;
using TMPro;
using UI;
using UI.EngineControls;
using Game.Messages;
using Game;
using KeyValue.Runtime;
using KeyValue;
using System.Collections;
using Effects.Decals;
using RollingStock;
using Quaternion = UnityEngine.Quaternion;
using Component = Model.Definition.Component;
using Random = UnityEngine.Random;
using Graphics.Tags;
using Track.V2.Custom;
using Track.V2;
using Track.V2.Data;
using System.Diagnostics;
using Track.V2.Ballast;

using System.Xml.Serialization;

namespace MinoLor
{
	//Overrides for the SubTypes injector to allow a mod to add an external component to a type it wouldn't usually inject override to
	[HarmonyPatch(typeof(JsonSubTypes.JsonSubtypes))]
	static class AddJsonSubTypesPatch
	{
		/// <summary>
		/// A thrown exception from Single surfaces during PatchAll inside Load's try block, which
		/// then unpatches this mod and reports failure instead of continuing with a half-applied
		/// patch set.
		/// </summary>
		static MethodInfo TargetMethod()
		{
			return AccessTools.GetDeclaredMethods(typeof(JsonSubTypes.JsonSubtypes)).Where(s => s.Name == "GetAttributes" && s.IsStatic && !s.IsGenericMethod && !s.IsGenericMethodDefinition && s.ReturnType == typeof(IEnumerable<object>)).Single(); // Singe ensures only one method with that name is present, we don't want to accidentally patch a wrong method
		}

		/// <summary>
		/// typeInfo is the base type whose subtype attributes are being read. Each registered
		/// (identifier, type) pair becomes a KnownSubTypeAttribute built with the type first and
		/// the identifier second, appended after the attributes already found. Base types with no
		/// registry entry keep the original result unchanged.
		/// </summary>
		static void Postfix(Type typeInfo, ref IEnumerable<object> __result)
		{
			if (JsonSubTypeRegistry.TryGetForBaseClass(typeInfo, out List<(string, Type)> result))
			{
				// We add to the result, the original others
				__result = __result.Concat(result.Select(s => new JsonSubTypes.JsonSubtypes.KnownSubTypeAttribute(s.Item2, s.Item1)));
			}
		}
	}

	/// <summary>
	/// Per-car multipliers default to 1 and MaxSpeed to -1. The Kind string doubles as the JSON
	/// subtype identifier through AddNewComponent and is the value GetAttributeComponent matches
	/// on.
	/// </summary>
	[Component(ComponentDefinitionMask.Car, ComponentLifetime.Entity)]
	public class AttributeModifierComponent : Component
	{
		public override string Kind { get; } = "AttributeModifierComponent";
		public float Wear { get; set; } = 1f;
		public float Oil { get; set; } = 1f;
		public float Coal { get; set; } = 1f;
		public float Water { get; set; } = 1f;
		public float Diesel { get; set; } = 1f;
		public int MaxSpeed { get; set; } = -1;
	}

	[ComponentBuilder]
	public class AttributeModifierComponentBuilder : IComponentBuilder
	{
		public Type ComponentType => typeof(AttributeModifierComponent);
		/// <summary>
		/// The builder does no work; it exists so the factory has an entry for this type. Passing
		/// any other component type makes the cast throw.
		/// </summary>
		public void Build(ComponentBuilderContext ctx, Component component) => _Build(ctx, (AttributeModifierComponent)component);

		private void _Build(ComponentBuilderContext ctx, AttributeModifierComponent component)
		{
		}
	}

	[HarmonyPatch(typeof(ComponentFactory))]
	[HarmonyPatch("PrepareBuildersIfNeeded")]
	class ComponentFactoryPatch
	{
		/// <summary>
		/// ____builders is the factory's private builder dictionary, injected by Harmony. The same
		/// index i is used into componentTypes and componentBuilders, so the lists must stay
		/// aligned. Types already present are skipped, so an existing builder for a type is never
		/// replaced.
		/// </summary>
		static void Postfix(Dictionary<System.Type, IComponentBuilder> ____builders)
		{
			for (int i = 0; i < LibraryOfStuff.componentTypes.Count; i++)
			{
				if (!____builders.ContainsKey(LibraryOfStuff.componentTypes[i]))
				{
					____builders[LibraryOfStuff.componentTypes[i]] = LibraryOfStuff.componentBuilders[i];
				}
			}
		}
	}

	/// <summary>
	/// Runtime state for one group on one car. The arrays start empty so Activate and Deactivate
	/// loop over nothing until Setup finds at least one named child.
	/// </summary>
	public class ComponentGroup
	{
		public string id;
		public string name;
		public bool isActive = true;
		public bool shouldBeActive;
		public GameObject[] activates = new GameObject[0];
		public GameObject[] deActivates = new GameObject[0];
		public ComponentGroupComponent component;
		public Transform transform;

		/// <summary>
		/// Names are resolved again on every call, and names with no matching child are skipped
		/// silently. An array is replaced only when at least one name resolved, so if every name is
		/// missing the previous objects are kept.
		/// </summary>
		public void Setup()
		{
			List<GameObject> newActivates = new List<GameObject>();
			foreach (var actStr in component.ActivateComponents)
			{
				GameObject tempObj = RecursiveFindChild(transform, actStr);
				if (tempObj != null)
				{
					newActivates.Add(tempObj.gameObject);
				}
			}

			List<GameObject> newDeActivates = new List<GameObject>();
			foreach (var deactStr in component.DeactivateComponents)
			{
				GameObject tempObj = RecursiveFindChild(transform, deactStr);
				if (tempObj != null)
				{
					newDeActivates.Add(tempObj.gameObject);
				}
			}

			if(newActivates.Count > 0)
			{
				activates = newActivates.ToArray();
			}
			if(newDeActivates.Count > 0)
			{
				deActivates = newDeActivates.ToArray();
			}
		}

		/// <summary>
		/// Depth-first search: each child is tested and then searched fully before its next
		/// sibling. As a result, a match nested under an earlier sibling wins over a later sibling
		/// with the same name. Returns null when nothing matches.
		/// </summary>
		private GameObject RecursiveFindChild(Transform parent, string name)
		{
			foreach (Transform child in parent)
			{
				if (child.name == name)
					return child.gameObject;

				GameObject found = RecursiveFindChild(child, name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Calling Setup first resolves the lists against the hierarchy as it is now, not as it was
		/// when the group was created.
		/// </summary>
		public void Activate()
		{
			shouldBeActive = true;
			Setup();

			foreach (var act in activates)
			{
				act.SetActive(true);
				if(act.TryGetComponent<DecalProjectorHelper>(out DecalProjectorHelper helper))
				{
					DecalHelperPatch.RegisterHelper(helper, true);
				}
				// An object with a DetailModelController is activated together with its direct
				// children; deeper descendants are left as they are.
				if (act.TryGetComponent<DetailModelController>(out DetailModelController controller))
				{
					//Force each child to activegameobject true
					foreach (Transform child in controller.transform)
					{
						child.gameObject.SetActive(true);
					}
				}
			}

			foreach (var deAct in deActivates)
			{
				// For objects with a DetailModelController, only their direct children are hidden
				// and the object itself stays active; any other object is deactivated itself.
				if (deAct.TryGetComponent<DetailModelController>(out DetailModelController controller))
				{
					foreach (Transform child in controller.transform)
					{
						child.gameObject.SetActive(false);
					}
				}
				else
				{
					deAct.SetActive(false);
				}
			}
			isActive = true;
		}

		/// <summary>
		/// Mirrors Activate with the two lists swapped. When hiding a plain object, any
		/// DecalProjectorHelper on it is set enabled rather than registered.
		/// </summary>
		public void Deactivate()
		{
			shouldBeActive = false;
			Setup();

			foreach (var act in activates)
			{
				if (act.TryGetComponent<DetailModelController>(out DetailModelController controller))
				{
					foreach (Transform child in controller.transform)
					{
						child.gameObject.SetActive(false);
					}
				}
				else
				{
					act.SetActive(false);
					if(act.TryGetComponent<DecalProjectorHelper>(out DecalProjectorHelper helper))
					{
						helper.enabled = true;
					}
				}
			}

			foreach (var deAct in deActivates)
			{
				deAct.SetActive(true);
				if (deAct.TryGetComponent<DetailModelController>(out DetailModelController controller))
				{
					//Force each child to activegameobject true
					foreach (Transform child in controller.transform)
					{
						child.gameObject.SetActive(true);
					}
				}
				if (deAct.TryGetComponent<DecalProjectorHelper>(out DecalProjectorHelper helper))
				{
					DecalHelperPatch.RegisterHelper(helper, true);
				}
			}
			isActive = false;
		}
	}

	[Component(ComponentDefinitionMask.Car, ComponentLifetime.Entity)]
	public class ComponentGroupComponent : Component
	{
		public override string Kind { get; } = "ComponentGroup";
		public string id { get; set; } = "";
		public string[] ActivateComponents { get; set; } = new string[0];
		public string[] DeactivateComponents { get; set; } = new string[0];
	}
	[ComponentBuilder]
	public class ComponentGroupComponentBuilder : IComponentBuilder
	{
		public Type ComponentType => typeof(ComponentGroupComponent);
		public void Build(ComponentBuilderContext ctx, Component component) => _Build(ctx, (ComponentGroupComponent)component);

		private void _Build(ComponentBuilderContext ctx, ComponentGroupComponent component)
		{
			// Searches parents for Car, then DieselLocomotive, then SteamLocomotive, and uses the
			// first one found.
			Car attachedCar = ctx.GameObject.GetComponentInParent<Car>();
			if (attachedCar == null)
			{
				attachedCar = ctx.GameObject.GetComponentInParent<DieselLocomotive>();
			}
			if (attachedCar == null)
			{
				attachedCar = ctx.GameObject.GetComponentInParent<SteamLocomotive>();
			}

			// One handler per car: an existing handler is reused, otherwise one is added. The
			// component is only queued here; the handler's next Update turns it into a live group.
			ComponentGroupHandler handler = null;
			attachedCar.TryGetComponent<ComponentGroupHandler>(out handler);
			if (handler == null)
			{
				handler = attachedCar.gameObject.AddComponent<ComponentGroupHandler>();
			}

			handler.attachedCar = attachedCar;
			handler.components.Add(component);
		}
	}

	/// <summary>
	/// components is a queue filled by builders and drained by Update. componentGroups holds the
	/// live groups. isFramAfter marks that a group was added and that states should be applied on
	/// the next frame. SetCGs holds the delayed re-apply coroutine, or null when none is running.
	/// </summary>
	public class ComponentGroupHandler : MonoBehaviour
	{
		public List<ComponentGroup> componentGroups = new List<ComponentGroup>();
		public Car attachedCar;
		public List<ComponentGroupComponent> components = new List<ComponentGroupComponent>();
		private bool isFramAfter;
		public Coroutine SetCGs;

		private void Update()
		{
			try
			{
				// Groups set to false are applied first and groups set to true afterwards.
				// Example: if child "Door" is in the activate list of true group A and of false
				// group B, B hides it and A then shows it again. A group with no key is set to
				// false, which also writes false into the store.
				if (isFramAfter)
				{
					List<string> groupsToTrueAfter = new List<string>();
					foreach (var group in componentGroups)
					{
						if (attachedCar.KeyValueObject.Keys.Contains(group.id))
						{
							if (!((bool)attachedCar.KeyValueObject[group.id]))
								SetComponentGroup(group.id, ((bool)attachedCar.KeyValueObject[group.id]));
							else
								groupsToTrueAfter.Add(group.id);
						}
						else
						{
							SetComponentGroup(group.id, false);
						}
					}
					isFramAfter = false;
					foreach(var gID in groupsToTrueAfter)
					{
						SetComponentGroup(gID, true);
					}
				}
				// A group's presence is tested through its name, so a group whose name is null
				// counts as absent. For a new id, an observer on the car's key-value entry calls
				// UpdateCG, which only changes visuals, so it does not write the value back. For a
				// known id, the old group is removed and replaced without adding a second
				// observer.
				foreach (ComponentGroupComponent component in components)
				{
					if (GetNameForID(component.id) == null)
					{
						LibraryOfStuff.Observers.Add(attachedCar.KeyValueObject.Observe(component.id, value =>
						{
							UpdateCG(component.id, (bool)value);
						}, true));
					}
					else
					{
						ComponentGroup group = componentGroups.Find(e => e.id == component.id);
						componentGroups.Remove(group);
					}

					ComponentGroup newGroup = new ComponentGroup
					{
						name = component.Name,
						id = component.id,
						transform = transform,
						component = component
					};

					newGroup.Setup();
					AddGroup(newGroup);
				}
				// If an exception is thrown midway, the catch logs it and the queue is not
				// cleared, so every queued component is processed again on the next frame.
				components.Clear();
			}
			catch (Exception e) { LibraryOfStuff.myModEntry.Logger.Log($"Update Broke: {e}\nStacktrace: {e.StackTrace}"); }
		}

		private GameObject RecursiveFindChild(Transform parent, string name)
		{
			foreach (Transform child in parent)
			{
				if (child.name == name)
					return child.gameObject;

				GameObject found = RecursiveFindChild(child, name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Restarting the coroutine resets its one-second wait, so several calls within a second
		/// lead to a single re-apply, one second after the last call.
		/// </summary>
		public void DetailModelLoaded()
		{
			if (SetCGs == null)
				SetCGs = StartCoroutine(UpdateCGs());
			else
			{
				StopCoroutine(SetCGs);
				SetCGs = StartCoroutine(UpdateCGs());
			}
		}

		/// <summary>
		/// Waits one second, then applies states in the same false-before-true order as Update. It
		/// clears isFramAfter so Update does not repeat the work, and clears SetCGs so AddGroup can
		/// start a new run.
		/// </summary>
		System.Collections.IEnumerator UpdateCGs()
		{
			yield return new WaitForSeconds(1f);

			List<string> groupsToTrueAfter = new List<string>();
			foreach (var group in componentGroups)
			{
				if (attachedCar.KeyValueObject.Keys.Contains(group.id))
				{
					if (!((bool)attachedCar.KeyValueObject[group.id]))
						SetComponentGroup(group.id, ((bool)attachedCar.KeyValueObject[group.id]));
					else
						groupsToTrueAfter.Add(group.id);
				}
				else
				{
					SetComponentGroup(group.id, false);
				}

			}
			isFramAfter = false;
			foreach (var gID in groupsToTrueAfter)
			{
				SetComponentGroup(gID, true);
			}
			SetCGs = null;
		}

		/// <summary>
		/// State is applied on the next Update through the flag, and again one second later by the
		/// coroutine if none was already running.
		/// </summary>
		public void AddGroup(ComponentGroup group)
		{
			componentGroups.Add(group);
			isFramAfter = true;
			if (SetCGs == null)
				SetCGs = StartCoroutine(UpdateCGs());
		}

		/// <summary>
		/// Returns false both for an unknown id and for a group that is inactive.
		/// </summary>
		public bool IsComponentGroupActive(string id)
		{
			ComponentGroup group = componentGroups.FirstOrDefault(x => x.id == id);
			return group != null && group.isActive;
		}

		public string[] AllGroupIDs()
		{
			string[] ids = new string[componentGroups.Count];
			int i = 0;
			foreach (ComponentGroup group in componentGroups)
			{
				ids[i] = group.id;
				i++;
			}
			return ids;
		}

		/// <summary>
		/// Writes the bool to the car's property through StateManager.ApplyLocal and then updates
		/// the visuals directly. The observer path calls UpdateCG instead, so it skips the write.
		/// </summary>
		public void SetComponentGroup(string id, bool active)
		{
			StateManager.ApplyLocal(new PropertyChange(attachedCar.id, id, new BoolPropertyValue(active)));
			UpdateCG(id, active);
		}

		public void UpdateCG(string id, bool active)
		{
			ComponentGroup group = componentGroups.FirstOrDefault(x => x.id == id);
			if (group != null)
			{
				if (active)
					group.Activate();
				else
					group.Deactivate();
			}
		}

		public string GetNameForID(string id)
		{
			ComponentGroup group = componentGroups.FirstOrDefault(x => x.id == id);
			if (group != null)
			{
				return group.name;
			}
			return null;
		}
	}

	/// <summary>
	/// Shape of one definition JSON file. Because jsonSettings uses camel-case names, a field such
	/// as CarType is read from "carType".
	/// </summary>
	public class DefinitionEditorJsonObject
	{
		public string identifier;
		public string CarType = "";
		public string DefinitionKind = "";
		public CarArchetype? Archetype;
		public bool clone;
		public bool cloneDefault;
		public string GroupName = "";
		public string GroupID = "";
		public bool MakeComponentGroup;
		public string newIdentifier = "";
		public string name = "";
		public string description = "";
		public int price = -1;
		public string truckIdentifier = "";
		public float truckSeperation = -1f;
		public string baseRoadNumber = "";
		public float PistonDiameterInches;
		public float PistonStrokeInches;
		public float MaximumBoilerPressure;
		public float TotalHeatingSurface;
		public float WeightOnDrivers;
		public string tenderIdentifier = "";
		public float positionTail = -100f;
		public int publishedTractiveEffort = -1;
		public RemoveComponentJsonObject[] removes = new RemoveComponentJsonObject[0];
		public AddComponentJsonObject[] adds = new AddComponentJsonObject[0];
		public Component[] bulkAdds = new Component[0];
		public LoadSlot[] newLoads = new LoadSlot[0];
		public int weightEmpty;
	}

	public class RemoveComponentJsonObject
	{
		public string kind;
		public string name;
	}

	public class AddComponentJsonObject
	{
		public bool replace;
		public Component component;
	}

	public class DefinitionEditorWrapper
	{
		public string path;
		public DefinitionEditorJsonObject json;
		public bool hasBeenApplied;
	}

	/// <summary>
	/// Maps a base type to its extra (identifier, type) subtypes. Duplicates are not checked, so
	/// registering the same pair twice produces two attributes.
	/// </summary>
	internal static class JsonSubTypeRegistry
	{
		private static Dictionary<Type, List<(string, Type)>> lookup = new Dictionary<Type, List<(string, Type)>>();

		public static void AddOverride(Type baseClass, string typeIdentifier, Type type)
		{
			if (!lookup.TryGetValue(baseClass, out List<(string, Type)> result))
			{
				lookup.Add(baseClass, result = new List<(string, Type)>());
			}
			result.Add((typeIdentifier, type));
		}

		public static bool TryGetForBaseClass(Type baseClass, out List<(string, Type)> types)
		{
			return lookup.TryGetValue(baseClass, out types);
		}
	}

	public static class LibraryOfStuff
	{
		/// <summary>
		/// These three lists are parallel: entry i of each describes the same component. Only
		/// AddNewComponent appends to them, and it appends to all three together.
		/// </summary>
		public static List<Type> componentTypes = new List<Type>();
		public static List<string> componentNames = new List<string>();
		public static List<IComponentBuilder> componentBuilders = new List<IComponentBuilder>();

		/// <summary>
		/// Relative path joined under each mod's own folder: a mod at path P is read from
		/// P/MinoLor/Definitions.
		/// </summary>
		private static string definitionsFolder = Path.Combine("MinoLor", "Definitions");
		public static List<DefinitionEditorWrapper> newDefinitions = new List<DefinitionEditorWrapper>();
		public static List<string> definitionIdentifiers = new List<string>();

		public static List<ContainerItem> defaultItems = new List<ContainerItem>();

		public static JsonSerializerSettings jsonSettings = JsonSerializerSettings();

		public static UnityModManager.ModEntry myModEntry;
		public static bool enabled;
		public static Settings settings;

		public static HashSet<IDisposable> Observers = new HashSet<IDisposable>();

		public static event Action OnWorldLoad;

		public static event Action OnWorldUnload;

		/// <summary>
		/// Settings and GUI callbacks are hooked before patching. Patching and registration sit in
		/// the try block, so a failure removes every patch made under this mod's id and reports the
		/// load as failed.
		/// </summary>
		private static bool Load(UnityModManager.ModEntry modEntry)
		{
			myModEntry = modEntry;

			Harmony harmony = null;
			settings = UnityModManager.ModSettings.Load<Settings>(modEntry);
			modEntry.OnGUI = OnGUI; 
			modEntry.OnSaveGUI = OnSaveGUI;
			modEntry.OnToggle = OnToggle;

			try
			{
				harmony = new Harmony(modEntry.Info.Id);
				harmony.PatchAll(Assembly.GetExecutingAssembly());
				AddNewComponent(typeof(AttributeModifierComponent), typeof(AttributeModifierComponentBuilder));
				AddNewComponent(typeof(ComponentGroupComponent), typeof(ComponentGroupComponentBuilder));
			}
			catch (Exception ex)
			{
				modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
				harmony?.UnpatchAll(modEntry.Info.Id);
				return false;
			}
			return true;
		}

		public static void LoadJsonDefinitions()
		{
			// Any loaded definition counts as already loaded and returns early. With none, the
			// folders are scanned again.
			if (newDefinitions.Count > 0)
				return;

			// Only the definitions folder itself and its direct subfolders are scanned, not deeper
			// folders, and only *.json files are read.
			List<string> jsonFiles = new List<string>();

			foreach (UnityModManager.ModEntry modEntry in UnityModManager.modEntries)
			{
				if (modEntry.Enabled)
				{
					string definitionsDir = Path.Combine(modEntry.Path, definitionsFolder);

					if (Directory.Exists(definitionsDir))
					{
						List<string> folders = new List<string>(){
							definitionsDir
					};

						foreach (var subDir in Directory.GetDirectories(definitionsDir))
							folders.Add(subDir);

						foreach (var folder in folders)
						{
							foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
							{
								jsonFiles.Add(file);
							}
						}
					}
				}
				else
				{
					myModEntry.Logger.Log("Mod " + modEntry.Info.Id + " is disabled, not loading");
				}
			}

			foreach (var file in jsonFiles)
			{
				try
				{
					using var streamReader = new StreamReader(file);
					// A null result, for example from a file containing only null, is turned into
					// an exception so the catch below logs the file and skips it.
					var json = JsonConvert.DeserializeObject<DefinitionEditorJsonObject>(streamReader.ReadToEnd(), jsonSettings)
						?? throw new Exception("No json Loaded");

					DefinitionEditorWrapper definitionWrapper = new DefinitionEditorWrapper();
					definitionWrapper.path = file;
					definitionWrapper.json = json;

					// Entries are added to newDefinitions and definitionIdentifiers together, so
					// the two lists stay index-aligned.
					newDefinitions.Add(definitionWrapper);
					definitionIdentifiers.Add(json.identifier);
				}
				catch (Exception)
				{
					myModEntry.Logger.Log("Failed to load file " + file);
				}
			}
		}

		private static void OnGUI(UnityModManager.ModEntry modEntry)
		{
			settings.Draw(modEntry);
		}

		private static void OnSaveGUI(UnityModManager.ModEntry modEntry)
		{
			settings.Save(modEntry);
		}

		private static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
		{
			enabled = value;
			return true;
		}

		// Add a new component to the serialization list and component list
		public static void AddNewComponent(Type baseClass, string typeIdentifier, Type type, IComponentBuilder builder)
		{
			// Registering the subtype lets JSON name the component by typeIdentifier, and the
			// three list appends keep the same index across lists for the factory and dropdown
			// patches.
			JsonSubTypeRegistry.AddOverride(baseClass, typeIdentifier, type);

			componentTypes.Add(type);
			componentNames.Add(typeIdentifier);
			componentBuilders.Add(builder);
		}

		public static void AddNewComponent(Type component, Type builder)
		{
			// The Kind used as the identifier comes from a fresh instance, so the component needs
			// a parameterless constructor. For example, AttributeModifierComponent registers as
			// "AttributeModifierComponent" and ComponentGroupComponent as "ComponentGroup".
			AddNewComponent(typeof(Component), ((Component)Activator.CreateInstance(component)).Kind, component, (IComponentBuilder)Activator.CreateInstance(builder));
		}

		private static Newtonsoft.Json.JsonSerializerSettings JsonSerializerSettings()
		{
			// ProcessDictionaryKeys false keeps dictionary keys as written. OverrideSpecifiedNames
			// true camel-cases names even when they are set explicitly by attribute.
			Newtonsoft.Json.JsonSerializerSettings returnSettings = new JsonSerializerSettings();
			var namingStrategy = new CamelCaseNamingStrategy()
			{
				ProcessDictionaryKeys = false,
				OverrideSpecifiedNames = true
			};

			returnSettings.ContractResolver = new CamelCasePropertyNamesContractResolver
			{
				NamingStrategy = namingStrategy,
			};
			returnSettings.Converters = new List<Newtonsoft.Json.JsonConverter>
			{
				new Vec3Conv(),
				new QuaternionConv()
			};
			return returnSettings;
		}

		/// <summary>
		/// Returns the first component whose Kind matches. When none matches, it returns a new
		/// instance with default values (multipliers 1, MaxSpeed -1) that is not added to the list,
		/// so callers never get null.
		/// </summary>
		public static AttributeModifierComponent GetAttributeComponent(List<Component> components)
		{
			foreach (var component in components)
			{
				if (component.Kind == "AttributeModifierComponent")
				{
					return (AttributeModifierComponent)component;
				}
			}
			return new AttributeModifierComponent();
		}

		public static void HandleOnWorldLoad()
		{
			OnWorldLoad?.Invoke();
		}

		public static void HandleOnWorldUnload()
		{
			OnWorldUnload?.Invoke();
		}

		/// <summary>
		/// The window object survives scene loads, and its action is named windowName plus
		/// "Action". windowClass must derive from WindowBase or the cast throws.
		/// </summary>
		public static void CreateNewWindow(Type windowClass, string windowName, string binding)
		{
			GameObject windowObject = new GameObject(windowName);
			WindowBase window = (WindowBase)windowObject.AddComponent(windowClass);
			UnityEngine.Object.DontDestroyOnLoad(windowObject);
			window.SetupAction(windowName + "Action", binding);
		}
	}

	[HarmonyPatch(typeof(StateManager))]
	[HarmonyPatch("OnMapDidLoad")]
	class StateManagerOnMapLoadPatch
	{
		/// <summary>
		/// Relays the state manager's map-load step to OnWorldLoad subscribers; the unload patch
		/// below does the same for OnWorldUnload.
		/// </summary>
		public static void Postfix()
		{
			LibraryOfStuff.HandleOnWorldLoad();
		}
	}

	[HarmonyPatch(typeof(StateManager))]
	[HarmonyPatch("OnMapDidUnload")]
	class StateManagerOnMapUnloadPatch
	{
		public static void Postfix()
		{
			LibraryOfStuff.HandleOnWorldUnload();
		}
	}

	[HarmonyPatch(typeof(CarEditorWindow))]
	[HarmonyPatch("ConfigureAddComponentDropdown")]
	class CarEditorDropdownPatch
	{
		/// <summary>
		/// Types and names are appended in the same order from the parallel lists, so each added
		/// dropdown label lines up with the type added at the same position in the options list.
		/// </summary>
		static void Postfix(List<Type> ____addComponentOptions, TMP_Dropdown ___addComponentDropdown
		)
		{
			foreach (Type type in LibraryOfStuff.componentTypes)
			{
				____addComponentOptions.Add(type);
			}
			___addComponentDropdown.AddOptions(LibraryOfStuff.componentNames);
		}
	}
}
