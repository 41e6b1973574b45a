using System.Text.Json.Serialization;

namespace Ixdavan.Core;

/// <summary>
/// Source-generated JSON for every type the core reads or writes: camelCase names, read without
/// regard to case.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ApiErrorBody))]
[JsonSerializable(typeof(YggAuthRequest))]
[JsonSerializable(typeof(YggAuthResponse))]
[JsonSerializable(typeof(YggTokenRequest))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(AdoptiumAsset[]))]
[JsonSerializable(typeof(List<NewsItem>))]
[JsonSerializable(typeof(BuildInfo))]
[JsonSerializable(typeof(HashCache))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(Settings))]
internal sealed partial class JsonCtx : JsonSerializerContext;
