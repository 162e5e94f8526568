// Stand-in for the game's state messages: a change of one key of an object's key-value store, and the key under which
// each cab control is kept.
using KeyValue.Runtime;

namespace Game.Messages
{
    public interface IPropertyValue
    {
        Value ToRuntimeValue();
    }

    public readonly struct BoolPropertyValue : IPropertyValue
    {
        public BoolPropertyValue(bool value)
        {
            Value = value;
        }

        public bool Value { get; }

        public Value ToRuntimeValue() => KeyValue.Runtime.Value.Bool(Value);
    }

    public readonly struct PropertyChange
    {
        public PropertyChange(string objectId, string key, IPropertyValue value)
        {
            ObjectId = objectId;
            Key = key;
            Value = value;
        }

        public string ObjectId { get; }

        public string Key { get; }

        public IPropertyValue Value { get; }

        public enum Control
        {
            MultipleUnit
        }

        public static string KeyForControl(Control control) => control switch
        {
            Control.MultipleUnit => "mu",
            _ => control.ToString()
        };
    }
}
