// Stand-in for a filter of car types: a type, or a prefix ending in "*".
namespace Model.Ops
{
    public class CarTypeFilter
    {
        private readonly string _pattern;

        public CarTypeFilter(string pattern)
        {
            _pattern = pattern;
        }

        public bool Matches(string carType) =>
            _pattern.EndsWith("*") ? carType.StartsWith(_pattern[..^1]) : carType == _pattern;

        public override string ToString() => _pattern;
    }
}
