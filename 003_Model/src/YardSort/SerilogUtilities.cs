namespace YardSort;

// FlatSort imports this with `using static`; no member of it is used.
internal static class SerilogUtilities
{
}
