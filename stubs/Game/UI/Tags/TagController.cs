// Stand-in for the game's car tags: the tag controller writes a car's name into its callout when it updates the tag.
using Model;
using Model.Ops;

namespace UI.Tags
{
    public class Callout
    {
        public string Text { get; set; } = "";

        public float Width { get; private set; }

        public void Layout(float width) => Width = width;
    }

    public class TagCallout : UnityEngine.MonoBehaviour
    {
        public Callout callout = new();
    }

    public class TagController : UnityEngine.MonoBehaviour
    {
        /// <summary>The tag's text: the car's name.</summary>
        public void UpdateTag(Car car, TagCallout tagCallout, OpsController opsController)
        {
            tagCallout.callout.Text = car.DisplayName;
            tagCallout.callout.Layout(200);
        }
    }
}
