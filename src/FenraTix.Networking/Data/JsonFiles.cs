using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraTix.Networking.Data;

/// <summary>
/// System.Text.Json with the module's conventions, shared by the config writer and the ban list.
/// </summary>
public static class JsonFiles
{
    /// <summary>Lenient on reads (comments, trailing commas, name case) so a hand-edited file still loads; camelCase out.</summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>Deserializes, or returns null when the file does not exist.</summary>
    public static T Read<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A file holding just "null" deserializes to null, the same result as a missing file.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is not valid JSON: " + e.Message, e);
        }
    }

    /// <summary>Writes atomically (temp file, then replace), camelCase.</summary>
    public static void Write<T>(string path, T value)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // A crash mid-write leaves only the .tmp file broken and the previous file intact.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        if (File.Exists(path))
        {
            // File.Replace needs the target to exist; File.Move covers the first write.
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>Reads just the schemaVersion field, tolerating the rest; 0 when absent (usually a wrong file).</summary>
    public static int SchemaVersionOf(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            // The name match ignores case, so "SchemaVersion" written by older tools is found too.
            if (property.Name.Equals("schemaVersion", StringComparison.OrdinalIgnoreCase) && property.Value.TryGetInt32(out int version))
            {
                return version;
            }
        }

        return 0;
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // Enums are written as names, not numbers.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
