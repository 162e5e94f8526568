// Stand-in for the game's store of what can be placed: the car definitions, by identifier.
using System.Collections.Generic;
using Model.Definition;
using Model.Definition.Data;

namespace Model.Database
{
    public class PrefabStore : IPrefabStore
    {
        private readonly Dictionary<string, TypedContainerItem<CarDefinition>> _cars = new();

        public IEnumerable<TypedContainerItem<CarDefinition>> AllCarDefinitionInfos => _cars.Values;

        public void Add(TypedContainerItem<CarDefinition> info) => _cars[info.Identifier] = info;

        /// <summary>The definition with that identifier; null when there is none.</summary>
        public TypedContainerItem<CarDefinition>? CarDefinitionInfoForIdentifier(string identifier) => _cars.GetValueOrDefault(identifier);
    }
}
