/*
 * Holds a trigger delay plus restart count and restart interval.
 */
namespace CalleVel;

internal readonly record struct StartupTaskPlan(
    TimeSpan TriggerDelay,
    int RestartCount,
    TimeSpan RestartInterval);
