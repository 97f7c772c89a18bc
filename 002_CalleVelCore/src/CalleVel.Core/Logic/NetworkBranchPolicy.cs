namespace CalleVel.Hardware;

/// <summary>网络分支描述：编号、区域、位置、去向、归属与说明</summary>
public sealed record BranchSite(
    string Id,
    BranchArea Area,
    string Location,
    BranchDisposition Disposition,
    string Owner,
    string Note);
