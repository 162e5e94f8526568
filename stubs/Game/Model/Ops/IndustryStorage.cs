// Stand-in for what the game keeps of an industry with the save: when the interchanges last served it.
using Game;

namespace Model.Ops
{
    public class IndustryStorage
    {
        public GameDateTime? InterchangeLastServiced { get; set; }
    }
}
