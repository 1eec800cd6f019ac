namespace TaltaVio.Core;

public static class AudioVolume
{
    public const double MinimumPercent = 10;
    public const double MaximumPercent = 400;

    /// <summary>
    /// 100% is the original level (gain 1.0); 200% doubles every sample and 50% halves it.
    /// </summary>
    public static double ToLinear(double percent)
    {
        if (double.IsNaN(percent) || percent < MinimumPercent || percent > MaximumPercent)
            // No parameter name or value, so the message is shown to the user as it stands.
            throw new ArgumentOutOfRangeException(null, $"Escolha um volume entre {MinimumPercent:0}% e {MaximumPercent:0}%.");
        return percent / 100d;
    }
}
