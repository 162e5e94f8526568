using System;

namespace ForYourConvenience;
[Flags]
enum CarTagMode
{
    /// <summary>
    /// Flags may combine, e.g. 3 shows both mph and loads.
    /// </summary>
    Default = 0,
    Mph = 1 << 0,
    Loads = 1 << 1
}
