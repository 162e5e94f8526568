// Stand-in for the mod manager's mark of a mod that may be reloaded while the game runs; nothing reloads here.
using System;

namespace UnityModManagerNet
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EnableReloadingAttribute : Attribute
    {
    }
}
