// Stand-in for the game's settings kept with the save: the hour at which interchanges are served.
namespace Game.State
{
    public class GameStorage
    {
        public int InterchangeServeHour { get; set; } = 6;
    }
}
