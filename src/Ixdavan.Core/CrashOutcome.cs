using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixdavan.Core;

/// <summary>Outcome of one upload attempt, for the queue and the log.</summary>
public readonly record struct CrashOutcome(CrashResult Result, long? Id = null, bool Duplicate = false, string? Why = null);
