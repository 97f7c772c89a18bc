/*
 * Pairs a write flag with a flag for clearing an explicit off state.
 */
namespace CalleVel.Hardware;

internal readonly record struct KeyboardLightingPlan(bool Write, bool ClearExplicitOff);
