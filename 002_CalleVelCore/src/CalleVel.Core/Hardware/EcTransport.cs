namespace CalleVel.Hardware;

/// <summary><see cref="EcIo"/> 选定的 EC 读写通道。</summary>
internal enum EcTransport
{
    None,
    AcpiDriver,
    I2ec,
}
