// Stand-in for the game's panel builder: each control a part adds is kept as a text line (DrawnControls).
namespace UI.Builder
{
    public class UIPanelBuilder
    {
    }
}
