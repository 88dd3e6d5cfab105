/*
 * Byte-size constants in binary units: 1,024 bytes and 1,024 squared bytes.
 */
namespace PrintSharp.Utils;

public static class Unit
{
    public const int Kilobyte = 1_024;
    public const int Megabyte = 1_048_576;
}
