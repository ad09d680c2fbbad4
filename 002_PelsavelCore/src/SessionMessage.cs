/*
 * Holds a required Type string plus optional fields. Nullable fields default to null, and omitted
 * values fall back to Quality 55, MaxWidth 1600, Monitor 0 and ShowRemoteCursor true.
 */
namespace Pelsavel.Core;



public sealed record SessionMessage(
    string Type,
    string? Text = null,
    MonitorInfo[]? Monitors = null,
    int Monitor = 0,
    int Quality = 55,
    int MaxWidth = 1600,
    string[]? Capabilities = null,
    DirectOffer? Direct = null,
    string? Grant = null,
    string? ParticipantId = null,
    SupportParticipant[]? Participants = null,
    string? TargetPairId = null,
    bool ShowRemoteCursor = true);
