// Stand-in for the game's map events, sent through the messenger when a map has loaded or will unload.
namespace Game.Events
{
    public struct MapDidLoadEvent
    {
    }

    public struct MapWillUnloadEvent
    {
    }
}
