// Stand-in for the game's description of a car to place: its definition, ident, id (null: a new one),
// load, which way it faces and the properties it starts with.
using System.Collections.Generic;
using KeyValue.Runtime;
using Model.Definition;
using Model.Definition.Data;

namespace Model
{
    public class CarDescriptor
    {
        public CarDescriptor(TypedContainerItem<CarDefinition> definitionInfo, CarIdent ident, string? id, CarLoadInfo? loadInfo, bool flipped, Dictionary<string, Value> properties)
        {
            DefinitionInfo = definitionInfo;
            Ident = ident;
            Id = id;
            LoadInfo = loadInfo;
            Flipped = flipped;
            Properties = properties;
        }

        public TypedContainerItem<CarDefinition> DefinitionInfo { get; }

        public CarIdent Ident { get; }

        public string? Id { get; }

        public CarLoadInfo? LoadInfo { get; }

        public bool Flipped { get; }

        public Dictionary<string, Value> Properties { get; }
    }
}
