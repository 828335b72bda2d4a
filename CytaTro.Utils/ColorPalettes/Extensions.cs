/*
 * Formats red, green and blue channel values as a "#RRGGBB" hex string. The decimal overload first
 * inverts each channel against 255.
 */
namespace CytaTro.Utils.ColorPalettes
{
    public static class Extensions
    {

        public static string GetHtmlColor(int red, int green, int blue)
        {
            return $"#{red:X2}{green:X2}{blue:X2}";
        }

        public static string GetHtmlColor(decimal red, decimal green, decimal blue)
        {
            // The subtraction comes before the int cast, so fractions truncate: red 10.7 gives
            // 244.3, then 244, which formats as "F4".
            var redValue   = (int)(255 - red);
            var greenValue = (int)(255 - green);
            var blueValue  = (int)(255 - blue);

            return GetHtmlColor(redValue, greenValue, blueValue);
        }
    }
}
