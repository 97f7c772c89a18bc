/*
 * Names three outcomes: cancel, switch only, or switch and restart.
 */
namespace L_Welvolin.WpfP0;

/// <summary>
/// Cancel is zero, so it is the enum's default value.
/// </summary>
public enum GpuPromptResult{Cancel=0,SwitchOnly=1,SwitchAndRestart=2}
