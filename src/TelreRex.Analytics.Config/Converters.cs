/*
 * Shared parsers for the comma-separated text the JSON converters write, turning "x, y" into
 * PointF or SizeF and "r, g, b" into Color. Malformed input returns the type's Empty value instead
 * of throwing.
 */
namespace TelreRex.Analytics.Config {
  using System;
  using System.Drawing;
  using System.Globalization;

  internal static class Converters {
    private const Char Separator = ',';

    public static PointF ConvertToPointF(String serializedPointF) {
      // Parts after the first two are ignored, so "1.5, 2, 9" yields (1.5, 2). NumberStyles.Any
      // accepts the space after each comma and exponent forms such as "1E+20".
      String[] coords = serializedPointF.Split(Separator);
      if (coords.Length > 1) {
        if (Single.TryParse(coords[0], NumberStyles.Any, CultureInfo.InvariantCulture, out Single x) &&
            Single.TryParse(coords[1], NumberStyles.Any, CultureInfo.InvariantCulture, out Single y)) {
          return new PointF(x, y);
        }
      }
      return PointF.Empty;
    }

    public static SizeF ConvertToSizeF(String serializedSizeF) {
      String[] coords = serializedSizeF.Split(Separator);
      if (coords.Length > 1) {
        if (Single.TryParse(coords[0], NumberStyles.Any, CultureInfo.InvariantCulture, out Single width) &&
            Single.TryParse(coords[1], NumberStyles.Any, CultureInfo.InvariantCulture, out Single height)) {
          return new SizeF(width, height);
        }
      }
      return SizeF.Empty;
    }

    public static Color ConvertToColor(String serializedColor) {
      String[] colorSplit = serializedColor.Split(Separator);
      // Exactly three parts are required, and each must fit in 0 to 255. "255, 128, 0" gives
      // FromArgb(255, 128, 0), while "256, 0, 0" or "1, 2" gives Color.Empty.
      if (colorSplit.Length == 3) {
        if (Byte.TryParse(colorSplit[0], NumberStyles.Any, CultureInfo.InvariantCulture, out Byte red) &&
            Byte.TryParse(colorSplit[1], NumberStyles.Any, CultureInfo.InvariantCulture, out Byte green) &&
            Byte.TryParse(colorSplit[2], NumberStyles.Any, CultureInfo.InvariantCulture, out Byte blue)) {
          return Color.FromArgb(red, green, blue);
        }
      }
      return Color.Empty;
    }
  }
}
