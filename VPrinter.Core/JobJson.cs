using System.Text.Json;
using System.Text.Json.Serialization;

namespace VPrinter.Core;

/// <summary>ジョブと設定の JSON ファイルの読み書き（列挙は名前で）。</summary>
public static class JobJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <exception cref="IOException"/>
    /// <exception cref="JsonException"/>
    public static T? Read<T>(string path)
    {
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options);
    }

    /// <summary>隣に一時ファイルを書いてから置き換えるので、読み手が書きかけを見ることはない。</summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        using (var stream = File.Create(tmp))
            JsonSerializer.Serialize(stream, value, Options);
        File.Move(tmp, path, overwrite: true);
    }
}
