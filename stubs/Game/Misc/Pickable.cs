// Stand-in for the game's pickables: objects in the world the player points at and clicks, with a tooltip.
public enum PickableActivationFilter
{
    Any,
    All,
    Left,
    MouseDown,
    MainplayerNotLocal
}

public enum PickableActivation
{
    Primary,
    Secondary
}

public struct PickableActivateEvent
{
    public PickableActivation Activation { get; set; }

    public bool IsShiftDown { get; set; }

    public bool IsControlDown { get; set; }
}

public readonly struct TooltipInfo
{
    public TooltipInfo(string title, string text)
    {
        Title = title;
        Text = text;
    }

    public string Title { get; }

    public string Text { get; }
}

public interface IPickable
{
    float MaxPickDistance { get; }

    int Priority { get; }

    TooltipInfo TooltipInfo { get; }

    PickableActivationFilter ActivationFilter { get; }

    void Activate(PickableActivateEvent evt);

    void Deactivate();
}
