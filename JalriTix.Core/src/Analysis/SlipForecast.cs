/*
 * Two records, each pairing a From-To span with either a reason or optional values.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public sealed record SlipGap(int From, int To, string Why);

public sealed record SlipLow(int From, int To, double?[]? Front, double?[]? Rear, double?[][]? Wheels);
