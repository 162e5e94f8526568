// Stand-in for the game's car editor: its "Add Component" dropdown lists the component kinds the game
// can build, listed on screen while the editor is open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Model.Definition;
using TMPro;
using UnityEngine;
using Component = Model.Definition.Component;

namespace UI.CarEditor
{
    public class CarEditorWindow : MonoBehaviour
    {
        private List<Type> _addComponentOptions = new();
        public TMP_Dropdown addComponentDropdown = null!;
        private Func<IEnumerable<DrawnControl>>? _source;

        private void Awake()
        {
            addComponentDropdown = gameObject.AddComponent<TMP_Dropdown>();
            ConfigureAddComponentDropdown();
        }

        /// <summary>The game's component kinds (the [Component] types), each shown by its kind.</summary>
        private void ConfigureAddComponentDropdown()
        {
            _addComponentOptions = typeof(Component).Assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<ComponentAttribute>() != null && !type.IsAbstract).ToList();
            addComponentDropdown.ClearOptions();
            addComponentDropdown.AddOptions(_addComponentOptions.Select(type => ((Component)Activator.CreateInstance(type)!).Kind).ToList());
        }

        private void OnEnable()
        {
            _source = () => new[]
            {
                new DrawnControl("Dropdown", "Add Component", string.Join(" | ", addComponentDropdown.options.Select(o => o.text)))
            };
            DrawnControls.RetainedSources.Add(_source);
        }

        private void OnDisable()
        {
            if (_source != null)
            {
                DrawnControls.RetainedSources.Remove(_source);
            }
        }
    }
}
