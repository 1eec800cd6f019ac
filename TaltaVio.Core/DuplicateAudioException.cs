/*
 * Raised when audio with the same binary content already exists, carrying that existing asset.
 */
namespace TaltaVio.Core;

public sealed class DuplicateAudioException(AudioAsset existing) : InvalidOperationException("Já existe um áudio com este conteúdo binário.")
{
    public AudioAsset Existing { get; } = existing;
}
