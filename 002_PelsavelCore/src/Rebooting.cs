/*
 * Positional records holding reboot data; only MonitorInfo changes its System.Text.Json names.
 */
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

public sealed record RebootPreparation(ManagedIdentity Managed);
public sealed record RebootConfirmation(string PairTicket);
public sealed record RebootStatus(string State, DateTimeOffset Expires);
public sealed record RebootWebSession(string Cookie, DateTimeOffset Expires);
/// <summary>
/// The property: target puts the attribute on the generated properties, so the JSON keys are w and
/// h.
/// </summary>
public sealed record MonitorInfo(int Index, string Name,
    [property: JsonPropertyName("w")] int Width,
    [property: JsonPropertyName("h")] int Height,
    bool Primary);
