/*
 * A named display profile holding brightness, color temperature, per-channel RGB, vibrance,
 * contrast and gamma as mutable properties, with a copy method.
 */
namespace CalleVel.Contracts;

public sealed class DisplayEffectProfile
{
    public string Name { get; set; } = "";
    public int Brightness { get; set; }
    public int ColorTemp { get; set; }
    public float ColorR { get; set; }
    public float ColorG { get; set; }
    public float ColorB { get; set; }
    public float VibrantValue { get; set; }
    public float Constrast { get; set; }
    public float Gamma { get; set; }

    /// <summary>
    /// Every property is a value type or a string, so the copy shares no mutable state with the
    /// source and editing one leaves the other unchanged.
    /// </summary>
    public DisplayEffectProfile Clone() => new()
    {
        Name = Name,
        Brightness = Brightness,
        ColorTemp = ColorTemp,
        ColorR = ColorR,
        ColorG = ColorG,
        ColorB = ColorB,
        VibrantValue = VibrantValue,
        Constrast = Constrast,
        Gamma = Gamma
    };
}
