// Stand-in: the content the stand-in server serves, built at start from the files in files/:
// the build manifest, the Java runtime archive and the game files of the version catalogue.
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class Build
{
    public const string MinecraftVersion = "1.21.1";
    public const string JavaArchive = "OpenJDK25U-jre_stand-in.tar.gz";
    static readonly string[] Platforms = ["windows-x64", "windows-arm64"];

    public string Root { get; } = Path.Combine(AppContext.BaseDirectory, "files");
    public JsonObject Manifest { get; }
    public byte[] Java { get; }
    /// <summary>Game files by SHA-1: version description, asset index, jars, libraries, objects.</summary>
    public Dictionary<string, byte[]> Mojang { get; } = [];
    public JsonObject VersionList { get; }

    public Build()
    {
        var files = new JsonArray();
        var client = Path.Combine(Root, "client");
        foreach (var path in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order())
        {
            var rel = Path.GetRelativePath(client, path).Replace('\\', '/');
            files.Add(Entry("client", rel, rel, path, null, false));
        }
        var horizon = Path.Combine(Root, "horizon");
        foreach (var platform in Platforms)
            foreach (var path in Directory.EnumerateFiles(horizon).Order())
            {
                var name = Path.GetFileName(path);
                files.Add(Entry("horizon", name, $"horizon/{platform}/{name}", path, platform, name == "horizon.exe"));
            }
        Manifest = new JsonObject
        {
            ["minecraftVersion"] = MinecraftVersion,
            ["loaderName"] = "NeoForge",
            ["loaderVersion"] = "21.1.77",
            ["buildNumber"] = 42,
            ["files"] = files,
        };
        Java = JavaTarGz(File.ReadAllBytes(Path.Combine(Root, "java.exe")));
        VersionList = MojangFiles();
    }

    static JsonObject Entry(string root, string source, string target, string path, string? os, bool exec) => new()
    {
        ["contentRoot"] = root,
        ["sourceRelativePath"] = source,
        ["targetRelativePath"] = target,
        ["size"] = new FileInfo(path).Length,
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))),
        ["os"] = os,
        ["exec"] = exec,
    };

    /// <summary>One top folder holding bin/java.exe, mode 0755, as the runtime catalogue ships it.</summary>
    static byte[] JavaTarGz(byte[] java)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var tar = new TarWriter(gz))
        {
            const UnixFileMode exec = (UnixFileMode)0b111_101_101;
            tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "jdk-25-jre/") { Mode = exec });
            tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "jdk-25-jre/bin/") { Mode = exec });
            tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "jdk-25-jre/bin/java.exe") { Mode = exec, DataStream = new MemoryStream(java) });
        }
        return ms.ToArray();
    }

    JsonObject Download(byte[] data, string name, string? path = null)
    {
        var sha = Convert.ToHexStringLower(SHA1.HashData(data));
        Mojang[sha] = data;
        // Every download here points at piston-meta under v1/objects. Mojang's own descriptions
        // serve libraries from libraries.minecraft.net and the jars from a separate data host.
        var o = new JsonObject { ["sha1"] = sha, ["size"] = data.Length, ["url"] = $"https://piston-meta.mojang.com/v1/objects/{sha}/{name}" };
        if (path != null) o["path"] = path;
        return o;
    }

    static JsonObject Library(string name, JsonObject artifact, string? onlyOs) => new()
    {
        ["name"] = name,
        ["downloads"] = new JsonObject { ["artifact"] = artifact },
        ["rules"] = onlyOs == null ? null : new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = onlyOs } }),
    };

    /// <summary>Small made-up files with real SHA-1 and sizes, described the way the catalogue does.</summary>
    JsonObject MojangFiles()
    {
        var objects = new JsonObject();
        foreach (var (name, text) in new[] { ("minecraft/lang/en_us.json", "{\"menu.play\":\"Play\"}"), ("minecraft/sounds.json", "{}") })
        {
            var data = Encoding.UTF8.GetBytes(text);
            var sha = Convert.ToHexStringLower(SHA1.HashData(data));
            Mojang[sha] = data;
            objects[name] = new JsonObject { ["hash"] = sha, ["size"] = data.Length };
        }
        var index = Encoding.UTF8.GetBytes(new JsonObject { ["objects"] = objects }.ToJsonString());
        var assetIndex = Download(index, "17.json");
        assetIndex["id"] = "17";
        // This version description has only id, downloads, libraries and assetIndex; Mojang's also
        // carries mainClass, arguments, javaVersion and more.
        var version = new JsonObject
        {
            ["id"] = MinecraftVersion,
            ["downloads"] = new JsonObject
            {
                ["client"] = Download(Encoding.UTF8.GetBytes($"stand-in client {MinecraftVersion}\n"), "client.jar"),
                ["server"] = Download(Encoding.UTF8.GetBytes($"stand-in server {MinecraftVersion}\n"), "server.jar"),
            },
            ["libraries"] = new JsonArray(
                Library("org.example:stand-in:1.0", Download("stand-in library\n"u8.ToArray(), "stand-in-1.0.jar", "org/example/stand-in/1.0/stand-in-1.0.jar"), null),
                Library("org.example:natives-macos:1.0", Download("macOS only\n"u8.ToArray(), "natives-macos-1.0.jar", "org/example/natives-macos/1.0/natives-macos-1.0.jar"), "osx")),
            ["assetIndex"] = assetIndex,
        };
        var json = Encoding.UTF8.GetBytes(version.ToJsonString());
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(json));
        Mojang[sha1] = json;
        // This list holds one release and no "latest" block; Mojang's version_manifest_v2.json
        // lists every version and names the latest release and snapshot.
        return new JsonObject
        {
            ["versions"] = new JsonArray(new JsonObject
            {
                ["id"] = MinecraftVersion,
                ["type"] = "release",
                ["url"] = $"https://piston-meta.mojang.com/v1/packages/{sha1}/{MinecraftVersion}.json",
                ["sha1"] = sha1,
            }),
        };
    }

    public int ModsCount => Manifest["files"]!.AsArray().Count(f => f!["targetRelativePath"]!.GetValue<string>() is var t && t.StartsWith("mods/") && t.EndsWith(".jar"));
}
