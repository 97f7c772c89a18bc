// Stand-in for PawnIO's FMax capability enum (how far the CPU's FMax limit can be read and written).
namespace PawnIO;

public enum FMaxCapability
{
    None,
    ReadOnly,
    ReadWrite,
    WriteNoReadback,
    Readback = ReadWrite,
    Writable = WriteNoReadback,
}
