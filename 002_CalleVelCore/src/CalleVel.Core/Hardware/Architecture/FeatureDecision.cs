/*
 * Records one feature's availability, chosen backend and channel, and the reason and sources
 * behind it.
 */
namespace CalleVel.Hardware.Architecture;

internal sealed record FeatureDecision(FeatureId Feature, FeatureAvailability State, BackendKind Backend, BackendChannel Channel, string Reason, string[] Sources)
{
    /// <summary>
    /// True only for Supported; every other state yields false.
    /// </summary>
    internal bool IsSupported => State == FeatureAvailability.Supported;
}
