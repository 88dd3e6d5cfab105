/*
 * Converts hundredths of an inch to millimetres: 100 gives 25.4.
 */
namespace PrintSharp.Utils;

public static class Convert
{
    private const float MillimetersPerInch = 25.4f;

    public static float HundredthsOfInchToMillimeters(float hundredthsOfInch) => hundredthsOfInch * MillimetersPerInch / 100;
}
