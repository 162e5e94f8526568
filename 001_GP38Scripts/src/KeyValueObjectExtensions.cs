/*
 * Typed get and set shortcuts over KeyValueObject. Each getter returns the caller's default when
 * the key holds a null value, and otherwise asks the value for its typed reading with that same
 * default. Each setter wraps the value with its matching ValueType and writes it with the Import
 * origin.
 */
using KeyValue.Runtime;
using System;
using UnityEngine;
using ValueType = KeyValue.Runtime.ValueType;

public static class KeyValueObjectExtensions
{
    // Bool methods
    public static bool GetBool(this KeyValueObject keyValueObject, string key, bool defaultValue)
    {
        var value = keyValueObject.Get(key);
        // E.g. GetBool on an unset key with a default of true returns true.
        return value.Type != ValueType.Null ? value.BoolValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetBool(this KeyValueObject keyValueObject, string key, bool value)
    {
        // This setter and the others here use SetValueOrigin.Import, the same origin the preset
        // loader and colour setter use.
        keyValueObject.Set(key, new Value(ValueType.Bool, value), KeyValue.Runtime.SetValueOrigin.Import);
    }

    // Integer methods
    public static int GetInt(this KeyValueObject keyValueObject, string key, int defaultValue)
    {
        var value = keyValueObject.Get(key);
        return value.Type != ValueType.Null ? value.IntValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetInt(this KeyValueObject keyValueObject, string key, int value)
    {
        keyValueObject.Set(key, new Value(ValueType.Int, value), KeyValue.Runtime.SetValueOrigin.Import);
    }

    // Float methods
    public static float GetFloat(this KeyValueObject keyValueObject, string key, float defaultValue)
    {
        var value = keyValueObject.Get(key);
        return value.Type != ValueType.Null ? value.FloatValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetFloat(this KeyValueObject keyValueObject, string key, float value)
    {
        keyValueObject.Set(key, new Value(ValueType.Float, value), KeyValue.Runtime.SetValueOrigin.Import);
    }

    // String methods
    public static string GetString(this KeyValueObject keyValueObject, string key, string defaultValue)
    {
        var value = keyValueObject.Get(key);
        // StringValueOrDefault also returns the default if reading the string throws.
        return value.Type != ValueType.Null ? value.StringValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetString(this KeyValueObject keyValueObject, string key, string value)
    {
        keyValueObject.Set(key, new Value(ValueType.String, value), KeyValue.Runtime.SetValueOrigin.Import);
    }
}
