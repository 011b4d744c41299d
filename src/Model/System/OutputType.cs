/*
 * Which stream a line came from, serialized as its name rather than a number.
 */
using System.Text.Json.Serialization;

namespace App.Model.System;

[JsonConverter(typeof(JsonStringEnumConverter<OutputType>))]
public enum OutputType
{
    Standard,
    Error
}
