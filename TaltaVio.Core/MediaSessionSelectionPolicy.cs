namespace TaltaVio.Core;

public static class MediaSessionSelectionPolicy
{
    /// <summary>
    /// A preferred session that is open wins whatever its state. Otherwise the automatic rule
    /// applies: the only player that is playing; none playing selects nothing, and several playing
    /// is ambiguous, so no player is paused on a guess.
    /// </summary>
    public static MediaSessionSelection Select(IReadOnlyCollection<MediaSessionInfo> sessions, string? preferredSessionId)
    {
        var playing = sessions.Where(x => x.IsPlaying).ToArray();
        if (!string.IsNullOrEmpty(preferredSessionId))
        {
            var preferred = sessions.FirstOrDefault(x => string.Equals(x.Id, preferredSessionId, StringComparison.OrdinalIgnoreCase));
            if (preferred is not null)
                return new MediaSessionSelection(preferred, playing.Length > 0, false, $"Player escolhido: {preferred.AppName}.");
        }

        var missingPreferred = string.IsNullOrEmpty(preferredSessionId)
            ? string.Empty
            : "O player escolhido não está aberto; usando a detecção automática. ";
        return playing.Length switch
        {
            0 => new MediaSessionSelection(null, false, false, missingPreferred + "Nenhum player estava tocando."),
            1 => new MediaSessionSelection(playing[0], true, false, missingPreferred + $"Player detectado automaticamente: {playing[0].AppName}."),
            _ => new MediaSessionSelection(null, true, true, missingPreferred +
                $"{playing.Length} players estavam tocando ({string.Join(", ", playing.Select(x => x.AppName))}). Escolha o player nas Configurações.")
        };
    }
}
