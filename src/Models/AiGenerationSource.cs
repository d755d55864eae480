/*
 * Lists image-generation tools; JSON stores each member by its name, not a number.
 */
using System.Text.Json.Serialization;

namespace Ember.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiGenerationSource
{
    Unknown,
    Automatic1111,
    ComfyUI,
    InvokeAI,
    Fooocus,
    NovelAI
}
