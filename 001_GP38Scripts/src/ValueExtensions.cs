/*
 * Lenient readers for Value that return a caller-supplied default, instead of throwing, when the
 * value is null or its typed accessor fails.
 */
using System;
using UnityEngine;
using KeyValue.Runtime;

public static class ValueExtensions
{
    public static string StringValueOrDefault(this KeyValue.Runtime.Value value, string defaultValue)
    {
        try
        {
            return value.IsNull ? defaultValue : value.StringValue;
        }
        catch (Exception ex)
        {
            // The exception is logged as a warning before the default is returned.
            Debug.LogWarning($"Exception from StringValue, returning default {defaultValue}: {ex}");
            return defaultValue;
        }
    }

    /// <summary>
    /// Only int, float, bool and string are converted; any other T returns the default, e.g.
    /// GetValue&lt;double&gt;(v, 1.0) gives 1.0.
    /// </summary>
    public static T GetValue<T>(this Value value, T defaultValue)
    {
        if (value.IsNull) return defaultValue;
        
        try 
        {
            if (typeof(T) == typeof(int))
            {
                return (T)(object)value.IntValue;
            }
            else if (typeof(T) == typeof(float))
            {
                return (T)(object)value.FloatValue;
            }
            else if (typeof(T) == typeof(bool))
            {
                return (T)(object)value.BoolValue;
            }
            else if (typeof(T) == typeof(string))
            {
                return (T)(object)value.StringValue;
            }
        }
        catch (Exception)
        {
            // If the typed accessor throws, the default is returned without logging, unlike
            // StringValueOrDefault.
            return defaultValue;
        }
        
        return defaultValue;
    }
}
