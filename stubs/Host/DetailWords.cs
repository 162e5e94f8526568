// Host words for the player's hand on the selected locomotive's multiple-unit valve, and for what its dot-matrix sign shows.
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Physics;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>Cuts the selected locomotive's MU valve in ("on", it follows the lead unit) or out ("off"); runs a
        /// frame and shows the locomotive.</summary>
        [HostWord("mu")]
        private string MultipleUnit(string state) => WithLocomotive(locomotive =>
        {
            if (locomotive.air is LocomotiveAirSystem air)
            {
                air.IsMuEnabled = state == "on";
            }
        });

        /// <summary>With a text, queues it on the selected car's dot-matrix sign (as a caller of its EnqueueMessage would:
        /// the part has none) and runs a frame; then prints the sign's dots, lit '#', dark '.'.</summary>
        [HostWord("sign")]
        private static string Sign(string text)
        {
            var sign = TrainController.Shared.SelectedCar?.GetComponentsInChildren<MonoBehaviour>(true)
                .FirstOrDefault(b => b.GetType().GetMethod("EnqueueMessage") != null);
            if (sign == null)
            {
                return "No sign on the selected car.";
            }
            if (text.Length > 0)
            {
                var enqueue = sign.GetType().GetMethod("EnqueueMessage")!;
                enqueue.Invoke(sign, enqueue.GetParameters().Select(p => p.Position == 0 ? text : p.DefaultValue).ToArray());
                Engine.RunFrame();
            }
            int width = (int)sign.GetType().GetField("width")!.GetValue(sign)!, height = (int)sign.GetType().GetField("height")!.GetValue(sign)!;
            var block = new MaterialPropertyBlock();
            bool Lit(int x, int y)
            {
                sign.transform.Find($"Dot.{x * height + y:000}")?.GetComponent<Renderer>()?.GetPropertyBlock(block);
                bool lit = block.Values.GetValueOrDefault("_MainTex") != null;
                block.Clear();
                return lit;
            }
            return string.Join("\n", Enumerable.Range(0, height).Select(y => new string(Enumerable.Range(0, width).Select(x => Lit(x, y) ? '#' : '.').ToArray())));
        }
    }
}
