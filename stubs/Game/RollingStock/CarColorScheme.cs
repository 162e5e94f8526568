// Stand-in for the game's car colour scheme, kept in a car's key-value store under "_colorScheme".
using KeyValue.Runtime;

namespace RollingStock
{
    public class CarColorScheme
    {
        public string BaseHex { get; set; } = "#808080";

        public string DecalHex { get; set; } = "#FFFFFF";

        /// <summary>The scheme of a "_colorScheme" value, a dictionary of "base" and "decal" colours; grey and white where unset.</summary>
        public static CarColorScheme From(Value value) => new()
        {
            BaseHex = value["base"].IsNull ? "#808080" : value["base"].StringValue,
            DecalHex = value["decal"].IsNull ? "#FFFFFF" : value["decal"].StringValue
        };
    }
}
