using System.Collections.Generic;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// 某个后端对单个功能的诚实声明。
/// <para>
/// State 表达“这台机器上这条通道是否可用”：<see cref="FeatureAvailability.Unknown"/>
/// 不是 <see cref="FeatureAvailability.Unsupported"/>——前者留给观察探针或安全探测，
/// 后者只能留给已经证明不存在的功能。
/// </para>
/// </summary>
internal sealed record FeatureDeclaration(
    FeatureAvailability State,
    BackendChannel Channel,
    string Reason,
    params string[] Sources);

/// <summary>
/// A backend's full answer: one FeatureDeclaration per FeatureId, tagged with the kind of backend
/// that produced it.
/// </summary>
internal sealed record BackendFeatureDeclaration(
    BackendKind Kind,
    IReadOnlyDictionary<FeatureId, FeatureDeclaration> Features);
