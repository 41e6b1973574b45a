/*
 * Ensures a Java 25 runtime exists under a root folder, downloading it and unpacking it when
 * absent. EnsureAsync first calls Find on the java-25 folder. If no runtime is found, it asks the
 * Adoptium API for the latest JRE for this CPU. It streams the archive to disk while counting
 * bytes and hashing with SHA-256. It then extracts into a .unpack staging folder through Unzip or
 * UntarGz, and both route every entry path through SafeTarget. Finally it moves the top-level
 * folder into place and runs Find again.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace Ixdavan.Core;

public static class JavaRuntime
{
	/// <summary>
	/// Returns the first existing java.exe among the two layouts, or null, which EnsureAsync treats
	/// as needing a download.
	/// </summary>
	public static string? Find(string dir)
	{
		string[] candidates = [Path.Combine(dir, "bin", "java.exe"),
		                       Path.Combine(dir, "Contents", "Home", "bin", "java.exe")];
		foreach (string path in candidates)
			if (File.Exists(path)) return path;
		return null;
	}

	/// <summary>
	/// Maps the CPU to the API's architecture names; any CPU other than X64 or Arm64 throws before
	/// a request is made.
	/// </summary>
	static (string Os, string Arch) OsArch()
	{
		const string os = "windows";
		string arch = RuntimeInformation.OSArchitecture switch
		{
			Architecture.X64 => "x64", Architecture.Arm64 => "aarch64",
			_ => throw new LauncherException("Эта архитектура процессора не поддерживается"),
		};
		return (os, arch);
	}

	public static async Task<string> EnsureAsync(HttpClient http, string runtimeRoot, Action<long, long> onProgress, CancellationToken ct = default)
	{
		string dir = Path.Combine(runtimeRoot, "java-25");
		if (Find(dir) is { } ready) return ready;

		var (os, arch) = OsArch();
		string url = "https://api.adoptium.net/v3/assets/latest/25/hotspot"
		           + $"?architecture={arch}&image_type=jre&os={os}&vendor=eclipse";
		// FirstOrDefault turns both a null and an empty array into null, so both raise the same
		// error.
		AdoptiumAsset? asset = (await http.GetFromJsonAsync(url, JsonCtx.Default.AdoptiumAssetArray, ct))?.FirstOrDefault();
		if (asset is null) throw new LauncherException("Не найдена Java 25 для этой системы");
		AdoptiumPackage pkg = asset.Binary.Package;
		// Rejects links that are not HTTPS and checksums whose length is not 64, the hex length of
		// a SHA-256 digest. It also rejects sizes above 512L << 20 = 536,870,912 bytes.
		if (!pkg.Link.StartsWith("https://", StringComparison.Ordinal) || pkg.Checksum.Length != 64
			|| pkg.Size > 512L << 20) throw new LauncherException("Некорректный ответ сервера Java");

		Directory.CreateDirectory(runtimeRoot);
		// Slashes in the name are replaced so the download file stays directly inside runtimeRoot.
		string archive = Path.Combine(runtimeRoot, pkg.Name.Replace('/', '_').Replace('\\', '_') + ".download");
		using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
		using (HttpResponseMessage r = await http.GetAsync(pkg.Link, HttpCompletionOption.ResponseHeadersRead, ct))
		{
			r.EnsureSuccessStatusCode();
			await using Stream src = await r.Content.ReadAsStreamAsync(ct);
			await using (var dst = File.Create(archive))
			{
				byte[] buf = new byte[1 << 16];
				long total = 0;
				int n;
				// Reads in 64 KiB chunks and checks the running total before hashing or writing,
				// so a body larger than declared stops early.
				while ((n = await src.ReadAsync(buf, ct)) > 0)
				{
					total += n;
					if (total > pkg.Size) throw new LauncherException("Java: размер архива не совпал");
					sha.AppendData(buf, 0, n);
					await dst.WriteAsync(buf.AsMemory(0, n), ct);
					onProgress(total, pkg.Size);
				}
				// Compares case-insensitively because ToHexString yields uppercase; the stream is
				// closed before the partial file is deleted.
				if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(pkg.Checksum, StringComparison.OrdinalIgnoreCase))
				{
					dst.Close(); File.Delete(archive); throw new LauncherException("Java: контрольная сумма архива не совпала");
				}
			}
		}

		string staging = Path.Combine(runtimeRoot, ".unpack");
		// Leftovers from an interrupted run are removed, so staging holds only this archive.
		if (Directory.Exists(staging)) Directory.Delete(staging, true);
		Directory.CreateDirectory(staging);
		bool zip = pkg.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
		// Runs on the thread pool; the token only keeps the work from starting.
		await Task.Run(() =>
		{
			if (zip) Unzip(archive, staging);
			else UntarGz(archive, staging);
		}, ct);
		File.Delete(archive);

		// The first top-level folder becomes dir and replaces any existing one.
		string? root = Directory.EnumerateDirectories(staging).FirstOrDefault();
		if (root is null) throw new LauncherException("Java: пустой архив");
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.Move(root, dir);
		Directory.Delete(staging, true);
		// Find runs again because the archive layout decides whether java.exe sits under bin or
		// Contents/Home/bin.
		return Find(dir) ?? throw new LauncherException("Java: в архиве нет bin/java");
	}

	/// <summary>
	/// Throws unless the resolved path lies inside root or equals it. For example, root
	/// C:\rt\.unpack with entry ../x gives C:\rt\x, which lacks the prefix C:\rt\.unpack\ and
	/// throws.
	/// </summary>
	static string SafeTarget(string root, string entryName)
	{
		string target = Path.GetFullPath(Path.Combine(root, entryName));
		// The trailing separator stops a sibling such as .unpack2 from passing the prefix test.
		string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
		if (!target.StartsWith(rootFull, StringComparison.Ordinal) && target + Path.DirectorySeparatorChar != rootFull)
			throw new LauncherException("Java: недопустимый путь в архиве");
		return target;
	}

	internal static void Unzip(string archivePath, string dest)
	{
		using ZipArchive zip = ZipFile.OpenRead(archivePath);
		foreach (ZipArchiveEntry entry in zip.Entries)
		{
			string target = SafeTarget(dest, entry.FullName);
			// Zip names ending in '/' are directory entries and have no data.
			if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			entry.ExtractToFile(target, overwrite: true);
		}
	}

	internal static void UntarGz(string archivePath, string dest)
	{
		using FileStream file = File.OpenRead(archivePath);
		using var gz = new GZipStream(file, CompressionMode.Decompress);
		using var tar = new TarReader(gz);
		while (tar.GetNextEntry() is TarEntry entry)
		{
			string target = SafeTarget(dest, entry.Name);
			// Entry types other than these three are skipped.
			switch (entry.EntryType)
			{
				case TarEntryType.Directory:
					Directory.CreateDirectory(target);
					break;
				case TarEntryType.RegularFile or TarEntryType.V7RegularFile:
					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					entry.ExtractToFile(target, overwrite: true);
					break;
				case TarEntryType.SymbolicLink:
					// Resolves the link target against the link's own folder and runs it through
					// SafeTarget only so it throws when the target leaves dest.
					SafeTarget(dest, Path.GetRelativePath(dest, Path.Combine(Path.GetDirectoryName(target)!, entry.LinkName)));
					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					// An existing entry at this path is removed before the link is created.
					if (File.Exists(target) || Directory.Exists(target)) File.Delete(target);
					File.CreateSymbolicLink(target, entry.LinkName);
					break;
			}
		}
	}
}
