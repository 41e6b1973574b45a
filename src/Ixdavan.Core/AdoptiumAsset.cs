/*
 * Records matching the Adoptium asset JSON; EnsureAsync reads each package's name, link, checksum
 * and size.
 */
using System.Text.Json.Serialization;

namespace Ixdavan.Core;

internal sealed record AdoptiumAsset(AdoptiumBinary Binary, [property: JsonPropertyName("release_name")] string ReleaseName);

internal sealed record AdoptiumBinary(AdoptiumPackage Package);

internal sealed record AdoptiumPackage(string Name, string Link, string Checksum, long Size);
