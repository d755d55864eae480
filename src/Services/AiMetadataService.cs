using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Png;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Ember.Models;

namespace Ember.Services;

/// <summary>
/// Detects AI-generated images and recovers the generation recipe (prompt, negative prompt, model) from the
/// metadata the major generators stash in the file. Detection is by content, never by folder location.
///
/// <para>Coverage:</para>
/// <list type="bullet">
/// <item>ComfyUI — the API prompt graph, or a bare workflow graph. ComfyUI is also the host for FLUX and SD3
/// workflows, so this answers "rode ComfyUI" rather than "was made by FLUX specifically".</item>
/// <item>InvokeAI — the <c>invokeai_metadata</c> JSON and the legacy <c>sd-metadata</c> text.</item>
/// <item>Automatic1111 / Forge / reForge / SD.Next — the <c>parameters</c> and <c>UserComment</c> text block.
/// JPEG and WebP carry the same block, so one parser serves all three.</item>
/// <item>Fooocus — <c>Comment</c> holding either a bare JSON object or the A1111 block.</item>
/// <item>NovelAI — the <c>Description</c> prompt plus a <c>Comment</c> host object.</item>
/// </list>
/// </summary>
public static class AiMetadataService
{
    // Upper bound on a single PNG chunk, or on its inflated text, that this reader will accept.
    private const int MaxTextChunkBytes = 32 * 1024 * 1024;

    // Total ceiling on text-chunk bytes read for one PNG. PNG does not limit the chunk count, so the per-chunk
    // limit alone does not bound allocation across thousands of plausible-looking chunks.
    private const long MaxTotalTextBytes = 48L << 20;

    private static readonly HashSet<string> CandidateExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".webp", ".avif" };

    /// <summary>
    /// True when the extension names a format that can carry generation metadata (PNG, JPEG, WebP, AVIF). Used to
    /// keep the per-file metadata decode off the formats — GIF/BMP/TIFF — that never embed it, so a browse of those
    /// folders never reads a byte for AI detection.
    /// </summary>
    public static bool IsCandidateFormat(string pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
        {
            return false;
        }

        string ext = Path.GetExtension(pathOrName);
        return !string.IsNullOrEmpty(ext) && CandidateExtensions.Contains(ext);
    }

    /// <summary>Reads generation recipe metadata from a file on disk; null when the file is not an AI image.</summary>
    /// <remarks>Never throws. An I/O failure opening the file also returns null.</remarks>
    public static AiGenerationInfo? TryRead(string filePath)
    {
        if (!IsCandidateFormat(filePath))
        {
            return null;
        }

        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.SequentialScan);
            return TryRead(stream, filePath);
        }
        catch { return null; }
    }

    /// <summary>Reads generation recipe metadata from in-memory file bytes (a ZIP entry); null when the bytes are not an inferable AI image.</summary>
    /// <remarks>Never throws — the ZIP-entry counterpart of <see cref="TryRead(string)"/>, tolerant of null bytes or a blank name.</remarks>
    public static AiGenerationInfo? TryRead(byte[]? fileBytes, string? fileName)
    {
        // The null-forgiving operator is safe here because IsCandidateFormat treats a null or
        // blank name as not a candidate.
        if (fileBytes is not { Length: > 0 } || !IsCandidateFormat(fileName!))
        {
            return null;
        }

        try
        {
            using MemoryStream stream = new(fileBytes, writable: false);
            return TryRead(stream, fileName!);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads text chunks directly for PNG rather than handing the stream to MetadataExtractor. Only tEXt, zTXt and
    /// iTXt are needed for every recipe format above, so the rest of the file is skipped with a seek instead of read.
    /// </summary>
    private static AiGenerationInfo? TryRead(Stream stream, string pathOrName)
    {
        // PNG is routed by extension alone, so a misnamed file goes down the other branch; a
        // non-PNG stream here is rejected by the signature check in ReadPngTextChunks.
        if (Path.GetExtension(pathOrName).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            return Interpret(ReadPngTextChunks(stream));
        }

        // MetadataExtractor may throw on a malformed file; both public callers catch everything
        // and return null.
        return TryParse(ImageMetadataReader.ReadMetadata(stream));
    }

    /// <summary>Parses a directory list that has already been decoded.</summary>
    public static AiGenerationInfo? TryParse(IReadOnlyList<MetadataExtractor.Directory> directories)
    {
        List<(string Key, string Value)> entries = [];

        foreach (PngDirectory png in directories.OfType<PngDirectory>())
        {
            if (png.GetObject(PngDirectory.TagTextualData) is IList<MetadataExtractor.KeyValuePair> textChunks)
            {
                foreach (MetadataExtractor.KeyValuePair chunk in textChunks)
                {
                    entries.Add((chunk.Key, chunk.Value.ToString() ?? string.Empty));
                }
            }
        }

        // EXIF UserComment is read as the library's decoded description, which handles its charset prefix.
        foreach (ExifDirectoryBase exif in directories.OfType<ExifDirectoryBase>())
        {
            string? comment = exif.GetDescription(ExifDirectoryBase.TagUserComment);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                entries.Add(("UserComment", comment!));
            }
        }

        return Interpret(entries);
    }

    // ----- PNG text chunks ------------------------------------------------------------------------------------

    private static List<(string Key, string Value)> ReadPngTextChunks(Stream stream)
    {
        List<(string, string)> entries = [];
        byte[] header = new byte[8];
        if (!TryFill(stream, header))
        {
            return entries;
        }

        // Checks only the first four signature bytes; the remaining four are read so the stream is
        // positioned at the first chunk.
        if (header[0] != 0x89 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
        {
            return entries;
        }

        long totalTextBytes = 0;
        byte[] chunkHeader = new byte[8];

        while (TryFill(stream, chunkHeader))
        {
            // Big-endian 32-bit length built in a long so a top bit set cannot go negative; the
            // length < 0 test below therefore never fires, and oversize values are caught by the
            // MaxTextChunkBytes check instead.
            long length = ((long)chunkHeader[0] << 24) | ((long)chunkHeader[1] << 16) | ((long)chunkHeader[2] << 8) | chunkHeader[3];
            string type = Encoding.ASCII.GetString(chunkHeader, 4, 4);

            // Stop at the image data or the end of the file.
            if (type is "IDAT" or "IEND" || length < 0 || length > MaxTextChunkBytes)
            {
                break;
            }

            // Total-size guard: PNG has no limit on the chunk count, so the per-chunk size cap above does
            // not bound total allocation on its own.
            if (type is "tEXt" or "zTXt" or "iTXt")
            {
                totalTextBytes += length;

                if (totalTextBytes > MaxTotalTextBytes)
                {
                    break;
                }

                byte[] data = new byte[(int)length];
                if (!TryFill(stream, data))
                {
                    break;
                }

                if (TryDecodeTextChunk(type, data, out string chunkKey, out string chunkValue))
                {
                    // Compressed chunks expand on decode, so their inflated text counts toward the total as well.
                    if (type is not "tEXt")
                    {
                        // Counts UTF-16 chars of the inflated text, not bytes, so the total is an
                        // approximation; the raw compressed length was already added above, so a
                        // zTXt chunk is counted twice in two units.
                        totalTextBytes += chunkValue.Length;

                        if (totalTextBytes > MaxTotalTextBytes)
                        {
                            break;
                        }
                    }

                    entries.Add((chunkKey, chunkValue));
                }
            }
            else if (!TrySkip(stream, length))
            {
                break;
            }

            // CRC
            if (!TrySkip(stream, 4))
            {
                break;
            }
        }

        return entries;
    }

    /// <summary>Decodes one tEXt / zTXt / iTXt chunk. tEXt and zTXt are UTF-8 with a Latin-1 fallback, iTXt is UTF-8.</summary>
    private static bool TryDecodeTextChunk(string type, byte[] data, out string key, out string value)
    {
        key = string.Empty;
        value = string.Empty;

        int separator = Array.IndexOf(data, (byte)0);
        // A separator at index 0 means an empty keyword, and a missing one means no value, so both
        // drop the chunk.
        if (separator <= 0)
        {
            return false;
        }

        key = Encoding.Latin1.GetString(data, 0, separator);

        try
        {
            switch (type)
            {
                case "tEXt":
                    value = DecodeText(data.AsSpan(separator + 1));
                    return true;

                case "zTXt":
                {
                    // zTXt is keyword, a null byte, a one-byte compression method, then zlib data;
                    // a chunk ending right after the separator yields an empty span and Inflate
                    // throws, which is caught below.
                    int valueStart = separator + 2; // null + compression-method byte
                    if (valueStart > data.Length)
                    {
                        return false;
                    }

                    value = DecodeText(Inflate(data.AsSpan(valueStart)));
                    return true;
                }

                case "iTXt":
                {
                    // iTXt layout after the keyword: compression flag, compression method, a
                    // null-terminated language tag, a null-terminated translated keyword, then the
                    // text.
                    int cursor = separator + 1;
                    if (cursor + 2 > data.Length)
                    {
                        return false;
                    }

                    bool compressed = data[cursor] != 0;
                    cursor += 2; // compression flag + method

                    int langEnd = Array.IndexOf(data, (byte)0, cursor);
                    if (langEnd < 0)
                    {
                        return false;
                    }

                    int translatedEnd = Array.IndexOf(data, (byte)0, langEnd + 1);
                    if (translatedEnd < 0)
                    {
                        return false;
                    }

                    int valueStart = translatedEnd + 1;
                    ReadOnlySpan<byte> raw = data.AsSpan(valueStart);
                    value = compressed ? Encoding.UTF8.GetString(Inflate(raw)) : Encoding.UTF8.GetString(raw);
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Strict UTF-8 first, Latin-1 on failure, so a single invalid byte does not lose the whole text.
    /// </summary>
    private static string DecodeText(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // A new strict encoder is needed because Encoding.UTF8 substitutes replacement
            // characters instead of throwing, which would hide the Latin-1 case.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (ArgumentException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static byte[] Inflate(ReadOnlySpan<byte> compressed)
    {
        using MemoryStream source = new(compressed.ToArray(), writable: false);
        using ZLibStream inflater = new(source, CompressionMode.Decompress);
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Caps inflated output independently of the compressed size, so a small zTXt or iTXt
            // payload cannot expand past 32 MiB; the throw is caught by TryDecodeTextChunk and the
            // chunk is dropped.
            if (output.Length + read > MaxTextChunkBytes)
            {
                throw new InvalidDataException("Compressed text chunk exceeds the size limit.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    private static bool TryFill(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    private static bool TrySkip(Stream stream, long count)
    {
        if (stream.CanSeek)
        {
            // On a seekable stream a skip past the end fails up front instead of moving Position
            // beyond Length, which would otherwise make the next read return zero silently.
            if (stream.Position + count > stream.Length)
            {
                return false;
            }

            stream.Position += count;
            return true;
        }

        byte[] sink = new byte[4096];
        long remaining = count;
        while (remaining > 0)
        {
            // The cast is safe because the minimum is at most the 4096-byte sink size.
            int read = stream.Read(sink, 0, (int)Math.Min(remaining, sink.Length));
            if (read <= 0)
            {
                return false;
            }

            remaining -= read;
        }

        return true;
    }

    // ----- Chunk → recipe -------------------------------------------------------------------------------------

    private static AiGenerationInfo? Interpret(List<(string Key, string Value)> entries)
    {
        if (entries.Count == 0)
        {
            return null;
        }

        // Case-insensitive lookup that returns the first entry with the name; later duplicate
        // chunks with the same keyword are ignored.
        string? Key(string name) => entries.Find(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)) is { } match ? match.Value : null;

        // Order matters: InvokeAI first, then Fooocus, then NovelAI, before the generic A1111
        // test, because Fooocus and NovelAI files can also carry text that matches the A1111
        // markers.
        string? invokeai = Key("invokeai_metadata") ?? Key("sd-metadata");
        if (!string.IsNullOrWhiteSpace(invokeai) && TryParseInvokeAi(invokeai!) is { } invokeaiRecipe)
        {
            return invokeaiRecipe;
        }

        // Fooocus marks its metadata with `fooocus_scheme`; check it before the generic Automatic1111 path so
        // the originating tool is not misreported.
        if (Key("fooocus_scheme") is not null)
        {
            string? comment = Key("Comment") ?? Key("parameters");
            if (!string.IsNullOrWhiteSpace(comment) && TryParseFooocus(comment!) is { } fooocus)
            {
                return fooocus;
            }
        }

        if (string.Equals(Key("Software"), "NovelAI", StringComparison.OrdinalIgnoreCase)
            && TryParseNovelAi(Key("Description"), Key("Comment"), Key("Source")) is { } novelai)
        {
            return novelai;
        }

        // PNG stores the block under parameters, while JPEG and WebP carry it in EXIF UserComment,
        // so both keys feed the same parser.
        string? parameters = Key("parameters") ?? Key("UserComment");
        if (LooksLikeAutomatic1111(parameters))
        {
            return ParseAutomatic1111(parameters!, AiGenerationSource.Automatic1111);
        }

        string? prompt = Key("prompt");
        if (!string.IsNullOrWhiteSpace(prompt) && TryParseComfyUi(prompt!) is { } comfy)
        {
            return comfy;
        }

        // A workflow with no usable prompt graph is still recognisably ComfyUI.
        string? workflow = Key("workflow");
        if (!string.IsNullOrWhiteSpace(workflow) && LooksLikeJsonObject(workflow!))
        {
            // Only the raw workflow text is kept; no recipe fields are recovered from it.
            return new AiGenerationInfo { Source = AiGenerationSource.ComfyUI, RawText = workflow! };
        }

        return null;
    }

    // ----- Automatic1111 --------------------------------------------------------------------------------------

    private static bool LooksLikeAutomatic1111(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && (text!.Contains("Negative prompt:", StringComparison.Ordinal)
            || (text.Contains("Steps:", StringComparison.Ordinal) && text.Contains("Sampler:", StringComparison.Ordinal)));

    private static AiGenerationInfo ParseAutomatic1111(string text, AiGenerationSource source)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n');

        // The settings line is the last non-blank line, and only if it carries the telltale keys.
        int settingsIndex = -1;
        // Scans from the end, skipping blank lines, and stops at the first non-blank one whether
        // or not it qualifies; a prompt with no settings line thus keeps all of its lines as body.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            if (lines[i].Contains("Steps:", StringComparison.Ordinal)
                || lines[i].Contains("Sampler:", StringComparison.Ordinal)
                || lines[i].Contains("CFG scale:", StringComparison.Ordinal))
            {
                settingsIndex = i;
            }

            break;
        }

        Dictionary<string, string> settings = settingsIndex >= 0 ? ParseSettingsLine(lines[settingsIndex]) : new(StringComparer.OrdinalIgnoreCase);

        int bodyEnd = settingsIndex >= 0 ? settingsIndex : lines.Length;
        int negativeIndex = -1;
        for (int i = 0; i < bodyEnd; i++)
        {
            if (lines[i].StartsWith("Negative prompt:", StringComparison.Ordinal))
            {
                negativeIndex = i;
                break;
            }
        }

        string? prompt;
        string? negative = null;
        if (negativeIndex >= 0)
        {
            prompt = string.Join("\n", lines[..negativeIndex]).Trim();
            string[] tail = lines[negativeIndex..bodyEnd];
            // Strips only the marker from the first negative line; the negative prompt may span
            // several lines up to the settings line. For "a cat\nNegative prompt: blurry\nSteps:
            // 20" this gives prompt "a cat" and negative "blurry".
            tail[0] = tail[0][("Negative prompt:".Length)..];
            negative = string.Join("\n", tail).Trim();
        }
        else
        {
            prompt = string.Join("\n", lines[..bodyEnd]).Trim();
        }

        settings.TryGetValue("Model", out string? model);
        settings.TryGetValue("Sampler", out string? sampler);
        settings.TryGetValue("Seed", out string? seed);

        return new AiGenerationInfo
        {
            Source = source,
            Prompt = NullIfBlank(prompt),
            NegativePrompt = NullIfBlank(negative),
            Model = NullIfBlank(model),
            Sampler = NullIfBlank(sampler),
            Seed = NullIfBlank(seed),
            Steps = settings.TryGetValue("Steps", out string? steps) ? ParseInt(steps) : null,
            CfgScale = settings.TryGetValue("CFG scale", out string? cfg) ? ParseDouble(cfg) : null,
            RawText = text,
        };
    }

    /// <summary>
    /// A1111 settings line: <c>Steps: 20, Sampler: Euler a, CFG scale: 7, Model: name.safetensors [hash]</c>.
    /// Quoted values may themselves contain commas so the split must respect quotes.
    /// </summary>
    private static Dictionary<string, string> ParseSettingsLine(string line)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        StringBuilder segment = new();

        void Commit()
        {
            string raw = segment.ToString();
            segment.Clear();

            // Splits on the first colon only, so a value like a time or a URL keeps its own
            // colons.
            int colon = raw.IndexOf(':');
            if (colon <= 0)
            {
                return;
            }

            string key = raw[..colon].Trim();
            string value = raw[(colon + 1)..].Trim().Trim('"');
            // First occurrence wins for a repeated key, and segments with no colon or an empty key
            // or value are dropped.
            if (key.Length > 0 && value.Length > 0 && !result.ContainsKey(key))
            {
                result[key] = value;
            }
        }

        bool inQuotes = false;
        foreach (char ch in line)
        {
            // The quote toggles before the comma test and is still appended, so a quoted value
            // keeps its quotes until Commit trims them; an unbalanced quote swallows the rest of
            // the line into one segment.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }

            if (ch == ',' && !inQuotes)
            {
                Commit();
                continue;
            }

            segment.Append(ch);
        }

        Commit();
        return result;
    }

    // ----- InvokeAI -------------------------------------------------------------------------------------------

    private static AiGenerationInfo? TryParseInvokeAi(string json)
    {
        if (!TryParseJson(json, out JsonElement root))
        {
            return null;
        }

        // The render options are either nested under `image` or sit at the top level.
        JsonElement options = root.TryGetProperty("image", out JsonElement image) && image.ValueKind == JsonValueKind.Object ? image : root;

        string? prompt = GetString(options, "positive_prompt") ?? GetString(options, "prompt");
        string? negative = GetString(options, "negative_prompt");
        // Neither prompt field present means this is not recognised as a recipe, so Interpret
        // continues with the other formats.
        if (prompt is null && negative is null)
        {
            return null;
        }

        string? model = GetString(options, "model");
        // Newer payloads hold the model as an object rather than a string; GetString returns null
        // for a non-string, which is what triggers this branch.
        if (model is null && options.TryGetProperty("model", out JsonElement modelObj) && modelObj.ValueKind == JsonValueKind.Object)
        {
            model = GetString(modelObj, "name") ?? GetString(modelObj, "model_name");
        }

        return new AiGenerationInfo
        {
            Source = AiGenerationSource.InvokeAI,
            Prompt = NullIfBlank(prompt),
            NegativePrompt = NullIfBlank(negative),
            Model = NullIfBlank(model),
            Sampler = NullIfBlank(GetString(options, "scheduler") ?? GetString(options, "sampler")),
            Seed = NullIfBlank(GetScalar(options, "seed")),
            Steps = GetInt(options, "steps"),
            CfgScale = GetDouble(options, "cfg_scale"),
            RawText = json,
        };
    }

    // ----- Fooocus --------------------------------------------------------------------------------------------

    private static AiGenerationInfo? TryParseFooocus(string text)
    {
        if (!TryParseJson(text, out JsonElement root))
        {
            // Non-JSON Fooocus text is accepted only if it passes the same A1111 test, and is then
            // tagged as Fooocus rather than Automatic1111.
            return LooksLikeAutomatic1111(text) ? ParseAutomatic1111(text, AiGenerationSource.Fooocus) : null;
        }

        string? prompt = GetString(root, "prompt") ?? GetString(root, "full_prompt");
        if (prompt is null)
        {
            return null;
        }

        return new AiGenerationInfo
        {
            Source = AiGenerationSource.Fooocus,
            Prompt = NullIfBlank(prompt),
            NegativePrompt = NullIfBlank(GetString(root, "negative_prompt")),
            Model = NullIfBlank(GetString(root, "base_model") ?? GetString(root, "base_model_name")),
            Sampler = NullIfBlank(GetString(root, "sampler")),
            Seed = NullIfBlank(GetScalar(root, "seed")),
            Steps = GetInt(root, "steps"),
            CfgScale = GetDouble(root, "guidance_scale") ?? GetDouble(root, "cfg_scale"),
            RawText = text,
        };
    }

    // ----- NovelAI --------------------------------------------------------------------------------------------

    /// <summary>
    /// NovelAI keeps the generation settings in a <c>Comment</c> JSON object and the prompt in
    /// <c>Description</c>. The bare <c>Description</c> alone is still worth surfacing, so both paths return it.
    /// </summary>
    private static AiGenerationInfo? TryParseNovelAi(string? description, string? comment, string? sourceModel)
    {
        if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(comment))
        {
            return null;
        }

        string? negative = null;
        string? sampler = null;
        string? seed = null;
        int? steps = null;
        double? scale = null;
        string? prompt = description;

        if (!string.IsNullOrWhiteSpace(comment) && TryParseJson(comment!, out JsonElement root))
        {
            negative = GetString(root, "uc") ?? GetString(root, "negative_prompt");
            sampler = GetString(root, "sampler");
            seed = GetScalar(root, "seed");
            steps = GetInt(root, "steps");
            scale = GetDouble(root, "scale");
            prompt ??= GetString(root, "prompt");
        }

        // A Comment object with no prompt anywhere is not reported; the NovelAI check then falls
        // through to the generic paths.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        return new AiGenerationInfo
        {
            Source = AiGenerationSource.NovelAI,
            Prompt = NullIfBlank(prompt),
            NegativePrompt = NullIfBlank(negative),
            Model = NullIfBlank(sourceModel),
            Sampler = NullIfBlank(sampler),
            Seed = NullIfBlank(seed),
            Steps = steps,
            CfgScale = scale,
            RawText = comment ?? description ?? string.Empty,
        };
    }

    // ----- ComfyUI --------------------------------------------------------------------------------------------

    private static AiGenerationInfo? TryParseComfyUi(string json)
    {
        if (!TryParseJson(json, out JsonElement root) || root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The API prompt form keys nodes by their numeric id, so discover nodes by their `class_type` rather than
        // assuming any particular key layout.
        Dictionary<string, JsonElement> nodes = new(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("class_type", out _))
            {
                nodes[property.Name] = property.Value;
            }
        }

        if (nodes.Count == 0)
        {
            return null;
        }

        JsonElement? sampler = null;
        string? model = null;
        foreach (JsonElement node in nodes.Values)
        {
            string classType = GetString(node, "class_type") ?? string.Empty;

            // The first matching node in document order wins for both sampler and model; KSampler
            // also matches KSamplerAdvanced, whose seed is read as noise_seed below.
            if (sampler is null && classType.StartsWith("KSampler", StringComparison.Ordinal))
            {
                sampler = node;
            }

            if (model is null && classType.Contains("CheckpointLoader", StringComparison.Ordinal))
            {
                model = GetString(GetInputs(node), "ckpt_name");
            }

            if (model is null && classType.Contains("UNETLoader", StringComparison.Ordinal))
            {
                model = GetString(GetInputs(node), "unet_name");
            }
        }

        string? prompt = null;
        string? negative = null;
        string? samplerName = null;
        string? seed = null;
        int? steps = null;
        double? cfg = null;

        if (sampler is { } ksampler)
        {
            JsonElement? inputs = GetInputs(ksampler);
            samplerName = GetString(inputs, "sampler_name");
            seed = GetScalar(inputs, "seed") ?? GetScalar(inputs, "noise_seed");
            steps = GetInt(inputs, "steps");
            cfg = GetDouble(inputs, "cfg");

            prompt = ResolveComfyText(nodes, inputs, "positive");
            negative = ResolveComfyText(nodes, inputs, "negative");
        }

        return new AiGenerationInfo
        {
            Source = AiGenerationSource.ComfyUI,
            Prompt = NullIfBlank(prompt),
            NegativePrompt = NullIfBlank(negative),
            Model = NullIfBlank(model),
            Sampler = NullIfBlank(samplerName),
            Seed = NullIfBlank(seed),
            Steps = steps,
            CfgScale = cfg,
            RawText = json,
        };
    }

    /// <summary>
    /// Resolves a sampler input to its text. The input is either a literal string or a <c>[node_id, slot]</c> link;
    /// plain CLIPTextEncode exposes <c>text</c> while the FLUX/SD3 encoders follow <c>conditioning</c> back to one.
    /// </summary>
    private static string? ResolveComfyText(Dictionary<string, JsonElement> nodes, JsonElement? inputs, string inputName, int depth = 0)
    {
        // The depth limit of 4 stops cycles in linked nodes from recursing without end.
        if (!inputs.HasValue || depth > 4 || !inputs.Value.TryGetProperty(inputName, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
        {
            return null;
        }

        JsonElement linkTarget = value[0];
        // A link is [node_id, slot]; the slot is ignored, and a numeric id or an id not in the
        // node map yields null.
        if (linkTarget.ValueKind != JsonValueKind.String || !nodes.TryGetValue(linkTarget.GetString()!, out JsonElement referenced))
        {
            return null;
        }

        JsonElement? referencedInputs = GetInputs(referenced);

        if (GetString(referencedInputs, "text") is { } text)
        {
            return text;
        }

        return ResolveComfyText(nodes, referencedInputs, "conditioning", depth + 1)
            ?? ResolveComfyText(nodes, referencedInputs, "text", depth + 1);
    }

    private static JsonElement? GetInputs(JsonElement node)
    {
        return node.TryGetProperty("inputs", out JsonElement inputs) && inputs.ValueKind == JsonValueKind.Object ? inputs : null;
    }

    // ----- Small JSON helpers ---------------------------------------------------------------------------------

    private static bool LooksLikeJsonObject(string text)
    {
        ReadOnlySpan<char> trimmed = text.AsSpan().Trim();
        // Only a leading brace is checked; a JSON array or scalar is rejected before parsing.
        return trimmed.Length > 1 && trimmed[0] == '{';
    }

    /// <summary>Parses a metadata blob, returning false rather than throwing on anything malformed.</summary>
    private static bool TryParseJson(string text, out JsonElement root)
    {
        root = default;
        if (!LooksLikeJsonObject(text))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // Clone keeps the element usable after the document is disposed by the using
            // declaration.
            root = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? GetString(JsonElement? element, string name)
    {
        if (element is null || !element.Value.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>A property that may be a string or a number; seeds commonly arrive as integers.</summary>
    private static string? GetScalar(JsonElement? element, string name)
    {
        if (element is null || !element.Value.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    private static int? GetInt(JsonElement? element, string name)
    {
        if (element is null || !element.Value.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        // A number outside the int range or with a fraction fails TryGetInt32 and gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String ? ParseInt(value.GetString()) : null;
    }

    private static double? GetDouble(JsonElement? element, string name)
    {
        if (element is null || !element.Value.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String ? ParseDouble(value.GetString()) : null;
    }

    private static int? ParseInt(string? text) =>
        int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;

    private static double? ParseDouble(string? text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : null;

    /// <summary>
    /// Trims surrounding whitespace as well, so stored values never start or end with spaces.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
