// Stand-in for the game's archetype helpers: the car placer's order and the groups archetypes fall in.
namespace Model.Definition.Data
{
    public static class CarArchetypeExtensions
    {
        public static int PlacerOrder(this CarArchetype archetype) => (int)archetype;

        public static bool IsLocomotive(this CarArchetype archetype) => archetype is CarArchetype.LocomotiveSteam or CarArchetype.LocomotiveDiesel;

        public static bool IsFreight(this CarArchetype archetype) => archetype is CarArchetype.Hopper or CarArchetype.Tankcar;

        public static bool IsMisc(this CarArchetype archetype) => archetype is CarArchetype.Caboose;
    }
}
