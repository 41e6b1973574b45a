/*
 * Value-equality records holding five path strings, and one file's path, size, SHA-1 and URL.
 */
using System;

namespace Ixdavan.Core;

public sealed record MojangPaths(string VersionJson, string ClientJar, string ServerJar, string LibrariesDir, string AssetsDir);

internal sealed record MojangFile(string Path, long Size, string Sha1, Uri Url);
