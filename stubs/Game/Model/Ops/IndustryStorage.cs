// Stand-in for what the game keeps of an industry with the save: what it holds of each load, and when the interchanges last served it.
using System.Collections.Generic;
using Game;
using Model.Ops.Definition;

namespace Model.Ops
{
    public class IndustryStorage : Dictionary<Load, float>
    {
        public GameDateTime? InterchangeLastServiced { get; set; }
    }
}
