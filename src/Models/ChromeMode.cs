/*
 * Four chrome display choices stored in JSON as names, so renaming a member breaks saved values.
 */
using System.Text.Json.Serialization;

namespace Ember.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChromeMode
{
    Auto,
    Pinned,
    ManualReveal,
    StripOnly
}
