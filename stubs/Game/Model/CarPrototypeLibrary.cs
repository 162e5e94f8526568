// Stand-in for the game's library of prototypes: the loads of the map.
using System;
using System.Linq;
using Model.Ops.Definition;

namespace Model
{
    public class CarPrototypeLibrary
    {
        public static CarPrototypeLibrary instance { get; set; } = new();

        public Load[] opsLoads = Array.Empty<Load>();

        public Load? LoadForId(string id) => opsLoads.FirstOrDefault(load => load.id == id);
    }
}
