// Stand-in for the game's key-value value: null, bool, int, float, string, dictionary or array, compared by content.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyValue.Runtime
{
    public enum ValueType
    {
        Null,
        Bool,
        Int,
        Float,
        String,
        Dictionary,
        Object = Dictionary,
        Array
    }

    public readonly struct Value : IEquatable<Value>
    {
        private static readonly IReadOnlyDictionary<string, Value> EmptyDictionary = new Dictionary<string, Value>();
        private static readonly IReadOnlyList<Value> EmptyArray = new List<Value>();

        private readonly object? _value;

        public Value(ValueType type, object? value)
        {
            if (value == null)
            {
                type = ValueType.Null;
            }
            Type = type;
            _value = type switch
            {
                ValueType.Bool => Convert.ToBoolean(value),
                ValueType.Int => Convert.ToInt32(value),
                ValueType.Float => Convert.ToSingle(value),
                ValueType.String => (string)value!,
                ValueType.Dictionary => new Dictionary<string, Value>((IReadOnlyDictionary<string, Value>)value!),
                ValueType.Array => ((IEnumerable<Value>)value!).ToList(),
                _ => null
            };
        }

        public ValueType Type { get; }

        public bool IsNull => Type == ValueType.Null;

        public static Value Null() => default;

        public static Value Bool(bool value) => new(ValueType.Bool, value);

        public static Value Int(int value) => new(ValueType.Int, value);

        public static Value Float(float value) => new(ValueType.Float, value);

        public static Value String(string? value) => new(ValueType.String, value);

        public static Value Dictionary(IReadOnlyDictionary<string, Value> value) => new(ValueType.Dictionary, value);

        public static Value Array(IReadOnlyList<Value> value) => new(ValueType.Array, value);

        /// <summary>Null reads as false; a number reads as true when not zero.</summary>
        public bool BoolValue => Type switch
        {
            ValueType.Null => false,
            ValueType.Bool => (bool)_value!,
            ValueType.Int => (int)_value! != 0,
            ValueType.Float => (float)_value! != 0,
            _ => throw WrongType(ValueType.Bool)
        };

        public int IntValue => Type switch
        {
            ValueType.Null => 0,
            ValueType.Bool => (bool)_value! ? 1 : 0,
            ValueType.Int => (int)_value!,
            ValueType.Float => (int)(float)_value!,
            _ => throw WrongType(ValueType.Int)
        };

        public float FloatValue => Type switch
        {
            ValueType.Null => 0,
            ValueType.Bool => (bool)_value! ? 1 : 0,
            ValueType.Int => (int)_value!,
            ValueType.Float => (float)_value!,
            _ => throw WrongType(ValueType.Float)
        };

        public string StringValue => Type switch
        {
            ValueType.Null => null!,
            ValueType.String => (string)_value!,
            _ => throw WrongType(ValueType.String)
        };

        public IReadOnlyDictionary<string, Value> DictionaryValue => Type switch
        {
            ValueType.Null => EmptyDictionary,
            ValueType.Dictionary => (Dictionary<string, Value>)_value!,
            _ => throw WrongType(ValueType.Dictionary)
        };

        public IReadOnlyList<Value> ArrayValue => Type switch
        {
            ValueType.Null => EmptyArray,
            ValueType.Array => (List<Value>)_value!,
            _ => throw WrongType(ValueType.Array)
        };

        /// <summary>A dictionary value's entry; Null when the key is missing.</summary>
        public Value this[string key] => DictionaryValue.TryGetValue(key, out Value value) ? value : default;

        public bool BoolValueOrDefault(bool defaultValue) => OrDefault(value => value.BoolValue, defaultValue);

        public int IntValueOrDefault(int defaultValue) => OrDefault(value => value.IntValue, defaultValue);

        public float FloatValueOrDefault(float defaultValue) => OrDefault(value => value.FloatValue, defaultValue);

        private T OrDefault<T>(Func<Value, T> read, T defaultValue)
        {
            if (IsNull)
            {
                return defaultValue;
            }
            try
            {
                return read(this);
            }
            catch (InvalidOperationException)
            {
                return defaultValue;
            }
        }

        private InvalidOperationException WrongType(ValueType wanted) => new($"A {Type} value cannot be read as {wanted}.");

        public static implicit operator Value(bool value) => Bool(value);

        public static implicit operator Value(int value) => Int(value);

        public static implicit operator Value(float value) => Float(value);

        public static implicit operator Value(string? value) => String(value);

        public static explicit operator bool(Value value) => value.BoolValue;

        public static explicit operator int(Value value) => value.IntValue;

        public static explicit operator float(Value value) => value.FloatValue;

        public static explicit operator string(Value value) => value.StringValue;

        public bool Equals(Value other)
        {
            if (Type != other.Type)
            {
                return false;
            }
            return Type switch
            {
                ValueType.Dictionary => DictionaryValue.Count == other.DictionaryValue.Count
                    && DictionaryValue.All(pair => other.DictionaryValue.TryGetValue(pair.Key, out Value v) && pair.Value.Equals(v)),
                ValueType.Array => ArrayValue.SequenceEqual(other.ArrayValue),
                _ => Equals(_value, other._value)
            };
        }

        public override bool Equals(object? obj) => obj is Value other && Equals(other);

        public override int GetHashCode() => Type switch
        {
            ValueType.Dictionary => HashCode.Combine(Type, DictionaryValue.Count),
            ValueType.Array => HashCode.Combine(Type, ArrayValue.Count),
            _ => HashCode.Combine(Type, _value)
        };

        public static bool operator ==(Value a, Value b) => a.Equals(b);

        public static bool operator !=(Value a, Value b) => !a.Equals(b);

        public override string ToString() => Type switch
        {
            ValueType.Null => "null",
            ValueType.Dictionary => "{" + string.Join(", ", DictionaryValue.Select(pair => $"{pair.Key}: {pair.Value}")) + "}",
            ValueType.Array => "[" + string.Join(", ", ArrayValue) + "]",
            _ => _value!.ToString()!
        };
    }
}
