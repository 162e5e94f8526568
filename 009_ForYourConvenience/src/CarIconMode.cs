using System;

namespace ForYourConvenience;

[Flags]
enum CarIconMode
{
    /// <summary>
    /// Default means no flag set.
    /// </summary>
    Default = 0,
    Caboose = 1 << 0
}
