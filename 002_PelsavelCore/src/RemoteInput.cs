/*
 * One remote input event, where omitted coordinates, code and press state default to zero or
 * false.
 */
namespace Pelsavel.Core;

public sealed record RemoteInput(
    string Kind,
    double X = 0,
    double Y = 0,
    int Code = 0,
    bool Down = false);
