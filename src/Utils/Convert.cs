namespace PrintSharp.Utils;

public static class Convert
{
    private const float MillimetersPerInch = 25.4f;

    public static float HundredsInchesToMillimeters(float hundredsInches) => hundredsInches * MillimetersPerInch / 100;
}
