// Stand-in placeholders for game namespaces that parts import without using a type of them.
namespace Game.Progression
{
    internal static class Placeholder
    {
    }
}

namespace Graphics.Tags
{
    internal static class Placeholder
    {
    }
}

namespace Track.V2.Custom
{
    internal static class Placeholder
    {
    }
}

namespace Track.V2.Data
{
    internal static class Placeholder
    {
    }
}

namespace Track.V2.Ballast
{
    internal static class Placeholder
    {
    }
}

namespace UI.Tabs
{
    internal static class Placeholder
    {
    }
}

namespace UI.Console.Commands
{
    internal static class Placeholder
    {
    }
}

namespace Model.Ops.Timetable
{
    internal static class Placeholder
    {
    }
}

namespace Model.Definition.Equipment
{
    internal static class Placeholder
    {
    }
}

namespace Model.OpsNew
{
    internal static class Placeholder
    {
    }
}

namespace Network.Messages
{
    internal static class Placeholder
    {
    }
}

namespace UI.Conductor
{
    internal static class Placeholder
    {
    }
}
