namespace CalleVel.Hardware;

/// <summary>功能三态：Unknown 留给未采集的证据，Unsupported 只给已证明不存在的功能。</summary>
internal enum FeatureAvailability
{
    Unknown,
    Supported,
    Unsupported,
    Available = Supported,
    Unavailable = Unsupported,
}

/// <summary>声明表对某项能力的执行决策类别。</summary>
public enum ChannelDecisionKind { NotDeclared, Supported, Absent, UnsupportedChannel }

internal enum ColorCalibrationDecision { Unavailable, HdrBlocked, AlreadyApplied, Proceed }

/// <summary>分流路由：声明后端与实际后端按它比对。</summary>
internal enum BackendRoute { None, Gcu, Obtaza, LegacyMifs, AcpiEc }

public enum BranchArea { }

public enum BranchDisposition { }

public enum FeatureBit { }

public enum FeatureMissingPolicy { }
