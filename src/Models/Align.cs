/*
 * Text alignment values, read and written in JSON by name.
 */
using System.Text.Json.Serialization;

namespace PrintSharp.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Align
{
    LEFT,
    CENTER
}
