using KeyValue.Runtime;

public abstract partial class AbstractLocomotiveCustomization
{
    /// <summary>
    /// A dropdown's chosen value as a key value of its own type (bool, int, float or string, the
    /// types GetValue reads back); any other value is kept as its text.
    /// </summary>
    protected static Value ConvertToKeyValue<T>(T value) => value switch
    {
        bool b => Value.Bool(b),
        int i => Value.Int(i),
        float f => Value.Float(f),
        string s => Value.String(s),
        _ => Value.String(value?.ToString())
    };
}
