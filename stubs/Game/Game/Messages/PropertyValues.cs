// Stand-in for the game's property values of each kind, as a change carries them: null, int, float, string, dictionary, array.
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;

namespace Game.Messages
{
    public readonly struct NullPropertyValue : IPropertyValue
    {
        public Value ToRuntimeValue() => Value.Null();
    }

    public readonly struct IntPropertyValue : IPropertyValue
    {
        public IntPropertyValue(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.Int(Value);
    }

    public readonly struct FloatPropertyValue : IPropertyValue
    {
        public FloatPropertyValue(float value)
        {
            Value = value;
        }

        public float Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.Float(Value);
    }

    public readonly struct StringPropertyValue : IPropertyValue
    {
        public StringPropertyValue(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.String(Value);
    }

    public readonly struct DictionaryPropertyValue : IPropertyValue
    {
        public DictionaryPropertyValue(Dictionary<string, IPropertyValue> value)
        {
            Value = value;
        }

        public Dictionary<string, IPropertyValue> Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.Dictionary(Value.ToDictionary(pair => pair.Key, pair => pair.Value.ToRuntimeValue()));
    }

    public readonly struct ArrayPropertyValue : IPropertyValue
    {
        public ArrayPropertyValue(List<IPropertyValue> value)
        {
            Value = value;
        }

        public List<IPropertyValue> Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.Array(Value.Select(value => value.ToRuntimeValue()).ToList());
    }
}
