/*
 * Routes single-byte EC reads, writes and write sequences to the transport that TrySelect last
 * chose, trying AcpiDriverEc before I2ecInpOut. Active and Detail are process-wide static state.
 * Until TrySelect succeeds, or after Reset, every operation fails with a no-channel message
 * instead of probing a transport itself. TryWriteSequence hands the whole sequence to I2ecInpOut
 * when that transport is active; otherwise it runs the writes and readback checks itself.
 */
namespace CalleVel.Hardware
{
    /// <summary>
    /// One step of a write sequence: the byte value for an address, plus an optional pause in
    /// milliseconds afterwards that applies only when positive.
    /// </summary>
    internal readonly record struct EcWriteStep(int Address, int Value, int DelayAfterMs = 0);
    /// <summary>
    /// A readback check run after all writes; the address must read back exactly Expected.
    /// </summary>
    internal readonly record struct EcVerifyStep(int Address, int Expected);

    /// <summary>
    /// 写入通道的裁决层 —— 驱动（<see cref="AcpiDriverEc"/>）优先，
    /// InpOut（<see cref="I2ecInpOut"/>）兜底。
    /// </summary>
    internal static class EcIo
    {
        /// <summary>选定的通道。</summary>
        internal static EcTransport Active { get; private set; } = EcTransport.None;

        /// <summary>选定项的说明（诊断页展示）。</summary>
        internal static string Detail { get; private set; } = "未选择通道";

        /// <summary>
        /// 选通道：驱动能开 → ACPIDriver；否则 → I2EC。
        /// </summary>
        internal static bool TrySelect(out string detail)
        {
            // The driver is checked first, so when both transports work the I2EC path is never
            // chosen.
            if (AcpiDriverEc.IsAvailable())
            {
                Active = EcTransport.AcpiDriver;
                Detail = "ACPIDriver（\\.\\ACPIDriver IOCTL）";
                detail = Detail;
                return true;
            }
            if (I2ecInpOut.IsAvailable)
            {
                Active = EcTransport.I2ec;
                Detail = "I2EC（inpoutx64）";
                detail = Detail;
                return true;
            }
            // A failed selection also clears any earlier choice, so later reads and writes fail
            // until a selection succeeds.
            Active = EcTransport.None;
            Detail = "ACPIDriver 打不开且 inpoutx64 不可用";
            detail = Detail;
            return false;
        }

        internal static bool TryReadByte(int address, out int value, out string detail)
        {
            // value stays -1 when the ACPI read fails or no transport is active; the I2EC path
            // sets value itself.
            value = -1;
            if (Active == EcTransport.AcpiDriver)
            {
                if (AcpiDriverEc.TryReadByte(address, out var b)) { value = b; detail = ""; return true; }
                detail = $"ACPIDriver 读 0x{address:X3} 失败";
                return false;
            }
            if (Active == EcTransport.I2ec) return I2ecInpOut.TryReadEcByte(address, out value, out detail);
            detail = "没有可用 EC 通道";
            return false;
        }

        internal static bool TryWriteByte(int address, int value, out string detail)
        {
            if (Active == EcTransport.AcpiDriver)
            {
                if (AcpiDriverEc.TryWriteByte(address, value)) { detail = ""; return true; }
                detail = $"ACPIDriver 写 0x{address:X3} 失败";
                return false;
            }
            if (Active == EcTransport.I2ec) return I2ecInpOut.TryWriteEcByte(address, value, out detail);
            detail = "没有可用 EC 通道";
            return false;
        }

        /// <summary>跑完整序列；任一步异常立刻停并报原因。</summary>
        internal static bool TryWriteSequence(IReadOnlyList<EcWriteStep> steps, IReadOnlyList<EcVerifyStep> verifySteps, out string detail)
        {
            detail = "";
            // The I2EC path copies the steps into I2ecInpOut's own step types and leaves both
            // writing and checking to it.
            if (Active == EcTransport.I2ec)
            {
                var i2ec = new I2ecInpOut.I2ecWriteStep[steps.Count];
                for (int i = 0; i < steps.Count; i++) i2ec[i] = new I2ecInpOut.I2ecWriteStep(steps[i].Address, steps[i].Value, steps[i].DelayAfterMs);
                var i2ecVerify = new I2ecInpOut.I2ecVerifyStep[verifySteps.Count];
                for (int i = 0; i < verifySteps.Count; i++) i2ecVerify[i] = new I2ecInpOut.I2ecVerifyStep(verifySteps[i].Address, verifySteps[i].Expected);
                return I2ecInpOut.TryWriteEcSequence(i2ec, i2ecVerify, out detail);
            }
            if (Active != EcTransport.AcpiDriver) { detail = "没有可用 EC 通道"; return false; }

            // Stops at the first failed write, leaving bytes already written in place. Empty step
            // lists succeed without touching the EC.
            for (int i = 0; i < steps.Count; i++)
            {
                var s = steps[i];
                if (!AcpiDriverEc.TryWriteByte(s.Address, s.Value))
                {
                    detail = $"ACPIDriver 写 0x{s.Address:X3} 失败（第 {i + 1} 步）";
                    return false;
                }
                if (s.DelayAfterMs > 0) Thread.Sleep(s.DelayAfterMs);
            }
            // Verification starts only after every write and its delay have finished, and stops at
            // the first failed read or mismatch.
            for (int i = 0; i < verifySteps.Count; i++)
            {
                var s = verifySteps[i];
                if (!AcpiDriverEc.TryReadByte(s.Address, out var v))
                {
                    detail = $"ACPIDriver 回读 0x{s.Address:X3} 失败";
                    return false;
                }
                if (v != s.Expected)
                {
                    detail = $"回读不一致：0x{s.Address:X3} 实际 0x{v:X2} 期望 0x{s.Expected:X2}";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns to the initial unselected state, so every operation fails until TrySelect runs
        /// again.
        /// </summary>
        internal static void Reset()
        {
            Active = EcTransport.None;
            Detail = "未选择通道";
        }
    }
}
