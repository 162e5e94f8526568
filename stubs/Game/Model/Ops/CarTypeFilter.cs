// Stand-in for the game's filter of car types: type codes separated by commas, each a type or a prefix ending in "*".
using System;
using System.Linq;

namespace Model.Ops
{
    public class CarTypeFilter
    {
        private readonly string _pattern;
        private readonly string[] _types;

        public CarTypeFilter(string pattern)
        {
            _pattern = pattern;
            _types = pattern.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public bool Matches(string carType) =>
            _types.Any(type => type.EndsWith("*") ? carType.StartsWith(type[..^1]) : carType == type);

        public override string ToString() => _pattern;
    }
}
