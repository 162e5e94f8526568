// Stand-in for the plugin loader's types that plugins derive from, implement or are handed.
using UI.Builder;
using UI.Console;

namespace Railloader
{
    public abstract class PluginBase
    {
        private bool _isEnabled;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }
                _isEnabled = value;
                if (value)
                {
                    OnEnable();
                }
                else
                {
                    OnDisable();
                }
            }
        }

        public virtual void OnEnable()
        {
        }

        public virtual void OnDisable()
        {
        }
    }

    public abstract class SingletonPluginBase<T> : PluginBase where T : SingletonPluginBase<T>
    {
        protected SingletonPluginBase()
        {
            Shared = (T)this;
        }

        public static T? Shared { get; private set; }
    }

    public interface IModdingContext
    {
        void RegisterConsoleCommand(IConsoleCommand command);

        /// <summary>The settings data last saved under this mod id, or null when none was.</summary>
        T? LoadSettingsData<T>(string id) where T : class;

        void SaveSettingsData<T>(string id, T settings);
    }

    public interface IModDefinition
    {
        string Id { get; }

        string Name { get; }

        string Version { get; }
    }

    public interface IUIHelper
    {
        UI.Common.Window CreateWindow(int width, int height, UI.Common.Window.Position position = UI.Common.Window.Position.Center);

        UI.Builder.UIPanel PopulateWindow(UI.Common.Window window, System.Action<UI.Builder.UIPanelBuilder> build);
    }

    public interface IUpdateHandler
    {
        void Update();
    }

    public interface IModTabHandler
    {
        void ModTabDidOpen(UIPanelBuilder builder);

        void ModTabDidClose();
    }
}
