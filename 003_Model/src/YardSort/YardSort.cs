/*
 * Declares the YardSort mod's plugin entry point as an update and mod-tab handler on the
 * Railloader plugin base. Every member is empty, so construction, enabling, updates and tab events
 * do nothing.
 */
using Game.Messages;
using Model;
using Model.AI;
using Network;
using Railloader;
using Serilog;
using UI;
using UI.Builder;
using UI.Common;
using UI.EngineControls;
using UnityEngine;

namespace YardSort;

public class YardSort : PluginBase, IUpdateHandler, IModTabHandler
{
    static YardSort()
    {
    }

    private Serilog.ILogger logger = Log.ForContext<YardSort>();

    public YardSort(IModdingContext moddingContext, IModDefinition self)
    {
    }

    public override void OnEnable()
    {
    }

    public void Update()
    {
    }

    public void ModTabDidOpen(UI.Builder.UIPanelBuilder builder)
    {
    }

    public void ModTabDidClose()
    {
    }
}
