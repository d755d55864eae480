/*
 * Holds the generation settings recovered from an AI image, with the raw text kept alongside
 * parsed fields that stay null when absent.
 */
namespace Ember.Models;

/// <summary>
/// The generation recipe recovered from an AI-generated image.
/// </summary>
public sealed class AiGenerationInfo
{
    public AiGenerationSource Source { get; init; }
    public string RawText { get; init; } = string.Empty;
    public string? Prompt { get; init; }
    public string? NegativePrompt { get; init; }
    public string? Model { get; init; }
    public string? Sampler { get; init; }
    public string? Seed { get; init; }
    public int? Steps { get; init; }
    public double? CfgScale { get; init; }

    /// <summary>
    /// Turns a whitespace-only prompt such as "  " into null, so callers need only a null check
    /// before copying.
    /// </summary>
    public string? PromptForClipboard => string.IsNullOrWhiteSpace(Prompt) ? null : Prompt;
    public bool HasRawText => !string.IsNullOrWhiteSpace(RawText);
}
