/*
 * Declares a three-value outcome enum: Sent, Rejected or Retry.
 */
using System.Net.Http;
using System.Text.Json;

namespace Ixdavan.Core;

public enum CrashResult { Sent, Rejected, Retry }
