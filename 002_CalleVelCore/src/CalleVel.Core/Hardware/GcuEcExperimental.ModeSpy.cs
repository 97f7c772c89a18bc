namespace CalleVel.Hardware;

internal static partial class GcuEcExperimental
{
}
