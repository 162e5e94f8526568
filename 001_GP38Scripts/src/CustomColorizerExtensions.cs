using Model;
using KeyValue.Runtime;
using UI.Builder;
using GP38Scripts;

public static class CustomColorizerExtensions
{
    /// <summary>
    /// Returns the colour stored under the colorizer's name, or gray when the car, its store or the
    /// entry is missing.
    /// </summary>
    public static string GetCurrentColorString(this CustomColorizer colorizer, Car car)
    {
        // Retrieve the current color from the associated KeyValueObject
        var keyValueObject = car?.KeyValueObject;
        if (keyValueObject != null)
        {
            var colorValue = keyValueObject.Get(colorizer.colorizerName);
            if (!colorValue.IsNull)
            {
                return colorValue.StringValue;  // Return the stored color string
            }
        }
        return "#808080";  // Default gray if no color is stored
    }

    // Method to set color on car
    public static void SetColor(this CustomColorizer colorizer, Car car, string colorString)
    {
        var keyValueObject = car?.KeyValueObject;
        if (keyValueObject != null)
        {
            // Stores the raw string with no check that it parses as a colour.
            keyValueObject.Set(colorizer.colorizerName, colorString, KeyValue.Runtime.SetValueOrigin.Import);
        }
        else
        {
            UnityEngine.Debug.LogWarning("KeyValueObject not found. Could not set color.");
        }
    }
}
