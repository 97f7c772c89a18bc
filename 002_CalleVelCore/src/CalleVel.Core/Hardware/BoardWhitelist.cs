/*
 * Works out the machine's board product by reading BIOS identifiers from the registry and WMI,
 * picking one by a fixed priority, and caching the result for the rest of the process.
 * GetBoardProductEvidence gathers four raw values, chooses a product and a source label, and
 * stores them under a lock, so later calls, including ReadBoardProduct, reuse the first reading.
 * Matches decides which values count as hits. LogEvidence writes the evidence and a verdict
 * supplied by the caller to the log.
 */
using System.Management;
using Microsoft.Win32;

namespace CalleVel.Hardware;

public sealed class BranchConvergenceException : Exception
{
    public BranchConvergenceException(string message) : base(message) { }
}

internal static class BoardWhitelist
{
    private static readonly object _cacheLock = new();
    private static BoardProductEvidence? _cachedEvidence;
    private static bool _cached;

    /// <summary>
    /// Accepts MRID6 exactly, or anything starting with MRID6-, ignoring case after trimming; for
    /// example " mrid6-40 " matches but "MRID61" does not.
    /// </summary>
    internal static bool Matches(string board)
    {
        var text = (board ?? string.Empty).Trim();
        if (text.Length == 0) return false;
        if (string.Equals(text, "MRID6-23", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(text, "MRID6", StringComparison.OrdinalIgnoreCase)) return true;
        if (text.StartsWith("MRID6-", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    internal readonly record struct BoardProductEvidence(
        string RegBaseBoard,
        string WmiBaseBoard,
        string RegSystemProduct,
        string WmiModel,
        string Product,
        string Source);

    internal static BoardProductEvidence GetBoardProductEvidence()
    {
        lock (_cacheLock)
        {
            // Once the first read completes, the registry and WMI are not queried again, even if
            // every value came back empty.
            if (_cached) return _cachedEvidence!.Value;

            var regBoard = ReadRegistryValue("BaseBoardProduct");
            var wmiBoard = ReadWmiValue("Win32_BaseBoard", "Product");
            var regProduct = ReadRegistryValue("SystemProductName");
            var wmiModel = ReadWmiValue("Win32_ComputerSystem", "Model");

            var product = string.Empty;
            var source = string.Empty;

            if (Matches(regBoard)) { product = regBoard; source = "reg.BaseBoardProduct"; }
            else if (Matches(wmiBoard)) { product = wmiBoard; source = "wmi.BaseBoard.Product"; }
            else if (regBoard.Length == 0 && wmiBoard.Length == 0)
            {
                // The system product name, or the model if that name is empty, is used only when
                // both board values are empty, and only if it contains MRID6 anywhere, e.g. a
                // model of "X MRID6 Pro".
                var fallback = regProduct.Length > 0 ? regProduct : wmiModel;
                if (fallback.IndexOf("MRID6", StringComparison.OrdinalIgnoreCase) >= 0)
                { product = fallback; source = regProduct.Length > 0 ? "reg.SystemProductName" : "wmi.ComputerSystem.Model"; }
            }
            // With no hit, a non-empty board value is still reported as the product, registry
            // first, so Product can be a board name that does not match; Source stays empty only
            // when nothing was chosen.
            if (product.Length == 0)
            {
                if (regBoard.Length > 0) { product = regBoard; source = "reg.BaseBoardProduct"; }
                else if (wmiBoard.Length > 0) { product = wmiBoard; source = "wmi.BaseBoard.Product"; }
            }

            _cachedEvidence = new BoardProductEvidence(regBoard, wmiBoard, regProduct, wmiModel, product, source);
            _cached = true;
            return _cachedEvidence!.Value;
        }
    }

    internal static string ReadBoardProduct()
    {
        return GetBoardProductEvidence().Product;
    }

    internal static void LogEvidence(BoardProductEvidence evidence, bool isObtaza)
    {
        // Exceptions from logging are swallowed, so a logging failure does not propagate to the
        // caller.
        try
        {
            Logger.WriteLineIfChanged("board-evidence",
                "[机型] 板号取证：reg.BaseBoardProduct=" + Show(evidence.RegBaseBoard) +
                " · wmi.BaseBoard.Product=" + Show(evidence.WmiBaseBoard) +
                " · SystemProductName=" + Show(evidence.RegSystemProduct) +
                " · Model=" + Show(evidence.WmiModel));
            Logger.WriteLineIfChanged("board-decision",
                "[机型] 判定：命中来源=" + (evidence.Source.Length == 0 ? "(无)" : evidence.Source) +
                "(" + Show(evidence.Product) + ") ⇒ 宝龙达=" + isObtaza);
        }
        catch { }
    }

    private static string Show(string value) => value.Length == 0 ? "(空)" : "「" + value + "」";

    private static string ReadRegistryValue(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing key, a non-string value or any exception yields an empty string.
            return (key?.GetValue(name) as string ?? string.Empty).Trim();
        }
        catch { return string.Empty; }
    }

    private static string ReadWmiValue(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            // Returns the first instance whose property is non-null; no instances or a query error
            // give an empty string.
            foreach (ManagementObject obj in searcher.Get())
            {
                var val = obj[property];
                if (val is not null) return val.ToString()!.Trim();
            }
        }
        catch { }
        return string.Empty;
    }
}
