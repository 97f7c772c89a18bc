namespace L_Welvolin.WpfP0.Services;

/// <summary>服务调用结果：Ok=成功，Detail=给界面显示的说明（成败都可带）。</summary>
internal sealed record ServiceResult(bool Ok, string Detail)
{
    /// <summary>
    /// A null detail becomes "", so Detail is never null when built through these factories.
    /// </summary>
    internal static ServiceResult Success(string detail) => new(true, detail ?? "");

    internal static ServiceResult Fail(string detail) => new(false, detail ?? "");
}

/// <summary>意图分发结果：Ok=已生效，Detail=说明。</summary>
internal sealed record IntentResult(bool Ok, string Detail);
