using System.Threading.Tasks;

namespace L_Welvolin.WpfP0.Services;

/// <summary>把界面的灯光意图交给灯光服务执行，结果统一成 <see cref="IntentResult"/>。</summary>
internal sealed class IntentDispatcher : IIntentDispatcher
{
    private readonly ILightingService _lighting;

    internal IntentDispatcher(ILightingService lighting)
    {
        _lighting = lighting;
    }

    public async Task<IntentResult> DispatchAsync(SetLightPowerIntent intent)
        => From(await _lighting.ApplyLightPowerIntentAsync(intent).ConfigureAwait(false));

    public async Task<IntentResult> DispatchAsync(SetLightIntent intent)
        => From(await _lighting.ApplyLightIntentAsync(intent).ConfigureAwait(false));

    public async Task<IntentResult> DispatchAsync(SetKeyboardIntent intent)
        => From(await _lighting.ApplyKeyboardIntentAsync(intent).ConfigureAwait(false));

    /// <summary>
    /// Only Ok and Detail are carried over; each overload awaits the lighting service and wraps its
    /// result here.
    /// </summary>
    private static IntentResult From(ServiceResult result) => new(result.Ok, result.Detail);
}
