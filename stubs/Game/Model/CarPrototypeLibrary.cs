// Stand-in for the game's library of prototypes: the loads and car definitions of the map.
using System;
using System.Collections.Generic;
using System.Linq;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops.Definition;

namespace Model
{
    public class CarPrototypeLibrary
    {
        public static CarPrototypeLibrary instance { get; set; } = new();

        public Load[] opsLoads = Array.Empty<Load>();

        public Load? LoadForId(string id) => opsLoads.FirstOrDefault(load => load.id == id);

        /// <summary>The car definitions of the map.</summary>
        public List<TypedContainerItem<CarDefinition>> CarDefinitionInfos { get; set; } = new();
    }
}
