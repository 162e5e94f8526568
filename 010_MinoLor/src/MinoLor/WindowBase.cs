/*
 * Manages one game window that exists only while a map is loaded. A map-load message creates the
 * window through WindowCreatorHelper. Each Show rebuilds its panel from BuildDetails, which
 * subclasses override. An optional input action calls the static Toggle, which always acts on
 * Shared.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UI;
using UI.Builder;
using UI.Common;
using UI.Tabs;
using GalaSoft.MvvmLight.Messaging;
using Game.Messages;
using Game.Events;
using TMPro;
using static MinoLor.WindowBase;

namespace MinoLor;

public class WindowBase : MonoBehaviour
{
    /// <summary>
    /// Until this is called there is no shortcut, and OnEnable and OnDisable skip it through their
    /// null checks.
    /// </summary>
    public void SetupAction(string name, string binding)
    {
        toggleAction = new InputAction(name, binding: binding);
        toggleAction.performed += ctx => Toggle();
        toggleAction.Enable();
    }

    public Vector2Int windowSize = new Vector2Int(100, 100);
    public string windowName = "New Window";
    public Window.Position creationPosition = Window.Position.TopLeft;

    private Window _window;
    private UIPanel _panel;
    private static WindowBase _instance;

    /// <summary>
    /// Set only by the map messages, so Show and Toggle do nothing before a map loads or after
    /// unloading begins.
    /// </summary>
    private bool _isMapLoaded = false; 

    public static WindowBase Shared
    {
        get => _instance;
    }
    private InputAction toggleAction;

    public void Awake()
    {
        _window = this.GetComponent<Window>();
        // Each Awake overwrites the static reference, so with several instances Shared is the last
        // one awakened.
        _instance = this;
    }

    private void OnEnable()
    {
        Messenger.Default.Register<MapDidLoadEvent>(this, OnMapLoaded);
        Messenger.Default.Register<MapWillUnloadEvent>(this, OnMapUnload);
        toggleAction?.Enable();
    }
    private void OnDisable()
    {
        // Drops both map subscriptions and the shortcut so a disabled component gets no map
        // events or key presses.
        Messenger.Default.Unregister(this);
        toggleAction?.Disable();
        if (_panel != null)
        {
            _panel.Dispose();
            _panel = null;
        }
    }
    private void OnMapLoaded(MapDidLoadEvent e) {
        _isMapLoaded = true;
        CreateWindow();
    }
    private void OnMapUnload(MapWillUnloadEvent e)
    {
        _isMapLoaded = false;
        // Only the shown state is closed; the next map load replaces the window through
        // CreateWindow.
        if(_window != null && _window.IsShown)
        {
            _window.CloseWindow();
        }
    }

    public static void Toggle()
    {
        // Returns early while a TextMeshPro input field has focus, so typing the bound key into a
        // text box does not toggle the window.
        var current = EventSystem.current.currentSelectedGameObject;
        if (current != null && current.GetComponent<TMP_InputField>() != null)
        {
            return;
        }

        if (!Shared._isMapLoaded)
        {
            return;
        }
        if(Shared._window.IsShown)
        {
            Shared.Close();
            return;
        }
        Shared.Show();
    }
    public void Show()
    {
        if (!_isMapLoaded)
        {
            return;
        }
        Populate();
        _window.ShowWindow();
    }

    private void Populate()
    {
        _window.Title = windowName;
        // Disposing the previous panel keeps a single live panel per window; before the first Show
        // it is null and skipped.
        if (_panel != null)
        {
            _panel.Dispose();
        }
        _panel = WindowCreatorHelper.Shared.PopulateWindow(_window, builder =>
        {
            BuildDetails(builder);
        });
    }

    public virtual void BuildDetails(UIPanelBuilder builder)
    {

    }

    public void CreateWindow()
    {
        // When creation is refused, _window keeps its earlier value, the Window component found in
        // Awake, if any.
        if (!WindowCreatorHelper.CanCreateWindow) return;
        _window = WindowCreatorHelper.Shared.CreateWindow(
            windowSize.x,
            windowSize.y,
            creationPosition
        );
        _window.Title = windowName;
    }

    public void Close()
    {
        if (_window.IsShown)
        {
            _window.CloseWindow();
        }
    }
}
