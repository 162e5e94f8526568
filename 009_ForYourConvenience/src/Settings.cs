/*
 * Flag enums and the settings object that the plugin loads, edits in its mod tab, and saves.
 */
using System;

namespace ForYourConvenience;

[Flags]
internal enum CarIconMode: ulong
{
	None      = 0,
	Caboose   = 1 << 0,
}

[Flags]
internal enum CarTagMode: ulong
{
	None  = 0,
	Mph   = 1 << 0,
	Loads = 1 << 1,
}

internal class Settings
{
	public CarIconMode CarIconMode;
	public CarTagMode CarTagMode;
}
