// Host words for the player's hand on a car: inspect it, drive its consist, customize it, open the
// car editor, press a key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Notices;
using Effects.Decals;
using Model;
using Model.Physics;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UI.CarCustomizeWindow;
using UI.CarEditor;
using UI.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace Host
{
    public sealed partial class Session
    {
        private GameObject? _carWindow;

        private static Car? FindCar(string name) =>
            TrainController.Shared.Cars.FirstOrDefault(c => c.id == name || c.DisplayName == name);

        /// <summary>The car (named, else the selected one): its place on the track, speed, load slots, notices,
        /// speed limit, condition, oil, engine use, keys and parts (on/off, with their components).</summary>
        [HostWord("inspect")]
        private static string Inspect(string name)
        {
            var car = name.Length == 0 ? TrainController.Shared.SelectedCar : FindCar(name);
            if (car == null)
            {
                return name.Length == 0 ? "No car selected." : $"No car {name}.";
            }
            var lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "{0} at {1}, {2:0.0} mph", car.DisplayName,
                    car.LocationA.IsValid ? car.LocationA.ToString() : "no track", car.VelocityMphAbs),
                string.Create(CultureInfo.InvariantCulture, $"{car.DisplayName} ({car.DefinitionInfo.Identifier}): max {car.maxSpeedMph} mph, condition {car.Condition:P2}, oil {car.Oiled:P2}")
            };
            if (car.GetComponent<PrimeMover>() is { } primeMover)
            {
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"fuel used {primeMover.FuelUsed:0.##} gal"));
            }
            if (car.GetComponent<SteamEngine>() is { } steam)
            {
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"coal used {steam.CoalUsed:0.##} lb, water used {steam.WaterUsed:0.##} lb"));
            }
            lines.AddRange(car.KeyValueObject.Dictionary.Select(pair => $"key {pair.Key} = {pair.Value}"));
            AddParts(lines, car.transform, "part ");
            lines.AddRange(car.Definition.LoadSlots.Select((slot, i) => string.Format(CultureInfo.InvariantCulture, "slot {0} {1}: {2:0}/{3:0}",
                i, slot.RequiredLoadIdentifier, car.GetLoadInfo(i)?.Quantity ?? 0, slot.MaximumCapacity)));
            lines.AddRange(car.Notices().Select(notice => $"notice {notice.Key}: {notice.Value}"));
            lines.AddRange(OpsLines(car));
            return string.Join("\n", lines);
        }

        private static void AddParts(List<string> lines, Transform parent, string indent)
        {
            foreach (Transform child in parent)
            {
                var components = child.gameObject.GetComponentsInChildren<Component>(true)
                    .Where(c => c.gameObject == child.gameObject && c is not Transform).Select(Describe);
                var turn = child.localEulerAngles;
                lines.Add($"{indent}{child.name} {(child.gameObject.activeSelf ? "on" : "off")} [{string.Join(", ", components)}]"
                    + (child.localRotation.Equals(Quaternion.identity) ? "" : string.Create(CultureInfo.InvariantCulture, $" turned {turn.x:0.#} {turn.y:0.#} {turn.z:0.#}")));
                AddParts(lines, child, "  " + indent);
            }
        }

        private static string Describe(Component component) => component switch
        {
            DecalProjector d => string.Create(CultureInfo.InvariantCulture, $"DecalProjector size {d.size} pivot {d.pivot} draw distance {d.drawDistance} material {d.material?.name} {(d.enabled ? "on" : "off")}"),
            SkinnedMeshRenderer s => "SkinnedMeshRenderer materials " + string.Join(", ", s.sharedMaterials.Select(m =>
                $"{m?.name} ({m?.shader.name}{(m?.Properties.Values.GetValueOrDefault("_WearNoise") is Texture wear ? ", " + wear.name : "")})")),
            AudioSource s when s.outputAudioMixerGroup != null => $"AudioSource to {s.outputAudioMixerGroup.name}",
            Renderer r => $"{r.GetType().Name} material {r.sharedMaterial?.name}{(r.sharedMaterial?.mainTexture is { } t ? " texture " + t.name : "")}{(r.sharedMaterial?.Properties.Values.GetValueOrDefault("_BaseColor") is Color tint ? " tint #" + ColorUtility.ToHtmlStringRGB(tint) : "")}",
            Light l => string.Create(CultureInfo.InvariantCulture, $"Light intensity {l.intensity:0.##}"),
            Collider c => $"{c.GetType().Name} {(c.enabled ? "on" : "off")}",
            Animation a => $"Animation {a.clip?.name}{(a.isPlaying ? " playing" : "")}",
            RollingStock.ContinuousControls.RadialAnimatedControl t => $"RadialAnimatedControl {(t.enabled ? "on" : "off")}{(t.CheckAuthorized() ? "" : ", unauthorized")}",
            DecalProjectorHelper h => $"DecalProjectorHelper {(h.Registered ? "registered" : "unregistered")}",
            _ => component.GetType().Name
        };

        /// <summary>The car's consist runs at that speed (at most the lowest limit of its cars) for the game minutes.</summary>
        [HostWord("move")]
        private string Move(string argument)
        {
            string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var car = words.Length == 3 ? FindCar(words[0]) : null;
            if (car == null)
            {
                return "Usage: move <car> <mph> <minutes>";
            }
            var consist = car.EnumerateCoupled().ToList();
            float mph = Math.Min(float.Parse(words[1], CultureInfo.InvariantCulture), consist.Min(c => c.maxSpeedMph));
            consist.ForEach(c => c.velocity = mph / 2.23694f);
            string answer = Wait(double.Parse(words[2], CultureInfo.InvariantCulture));
            consist.ForEach(c => c.velocity = 0);
            return answer;
        }

        /// <summary>Opens the customize window of the selected car.</summary>
        [HostWord("customize")]
        private string Customize(string _)
        {
            var car = TrainController.Shared.SelectedCar;
            if (car == null)
            {
                return "No selected car.";
            }
            OpenCarWindow("Customize");
            _carWindow!.AddComponent<Window>();
            _carWindow.AddComponent<CarCustomizeWindow>().Show(car);
            return Screen("");
        }

        /// <summary>Opens the car editor on a definition: the definition as the editor reads it, and the screen.</summary>
        [HostWord("editor")]
        private string Editor(string identifier)
        {
            if (!World.Definitions.TryGetValue(identifier, out var definition))
            {
                return $"No definition {identifier}.";
            }
            OpenCarWindow("Car Editor");
            _carWindow!.AddComponent<CarEditorWindow>();
            var settings = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver(), Converters = { new Model.Definition.Vec3Conv() } };
            return JsonConvert.SerializeObject(definition.Definition, settings) + "\n" + Screen("");
        }

        private void OpenCarWindow(string name)
        {
            if (_carWindow != null)
            {
                UnityEngine.Object.Destroy(_carWindow);
            }
            _carWindow = new GameObject(name);
        }

        /// <summary>The player presses a key (as bound, e.g. &lt;Keyboard&gt;/f9, or its name, f9); prints the screen after.</summary>
        [HostWord("press")]
        private static string Press(string key)
        {
            if (InputAction.Press(key) == 0)
            {
                return $"Nothing is bound to {key}.";
            }
            Engine.RunFrame();
            return Screen("");
        }
    }
}
