using Ponto.Kiosk.Services;

namespace Ponto.Kiosk.Fingerprint;

/// <summary>
/// Identificação 1:N. Mantém todos os templates carregados e, a cada toque, pergunta ao
/// leitor qual dos armazenados casa com a amostra.
/// </summary>
public sealed class FingerprintIdentifier
{
    /// <summary>
    /// Replaced wholesale on Reload; Identify reads one snapshot so a concurrent reload cannot
    /// shift indexes.
    /// </summary>
    private volatile IReadOnlyList<LocalTemplate> _templates = Array.Empty<LocalTemplate>();

    /// <summary>Recarrega do banco local — chamado após cada sincronização.</summary>
    public void Reload() => _templates = AppHost.Store.GetTemplates();

    public int Count => _templates.Count;

    public LocalTemplate? FindEmployee(Guid employeeId) =>
        _templates.FirstOrDefault(t => t.EmployeeId == employeeId);

    /// <summary>Template que casa com a amostra, ou <c>null</c> se nenhum casa.</summary>
    public LocalTemplate? Identify(byte[] probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        var snapshot = _templates;
        if (snapshot.Count == 0) return null;

        var candidates = snapshot.Select(template => template.Template).ToArray();
        // The reader returns an index into candidates, which lines up with snapshot order; -1
        // means no match.
        var index = AppHost.Reader.Identify(probe, candidates);
        if (index == -1)
        {
            return null;
        }
        // The unsigned cast rejects negatives other than -1 and indexes past the end in one check.
        if ((uint)index >= (uint)snapshot.Count)
            throw new InvalidOperationException($"O leitor retornou um índice de identificação inválido: {index}.");
        return snapshot[index];
    }
}
