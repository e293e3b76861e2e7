using System.Text;

namespace Ponto.Kiosk.Fingerprint;

/// <summary>
/// Leitor virtual para desenvolvimento e demonstração do ciclo COMPLETO (enroll, identify,
/// sync de template) sem biometria real. O operador "toca" digitando um código na tela;
/// o valor digitado vira o template, então a identificação 1:N funciona de verdade:
/// o mesmo código reidentifica.
/// </summary>
public sealed class SimulatedFingerprintReader : IFingerprintReader
{
    /// <summary>
    /// Only the most recent read waits for a touch; a new ReadAsync replaces it and earlier ones
    /// never complete.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pending;

    public string Name => "Leitor simulado (apenas testes)";
    public bool IsSimulated => true;

    /// <summary>Entrega o "toque" digitado pelo operador à leitura/captura em andamento.</summary>
    public void SubmitSimulatedTouch(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        // Normalized so " ab1 " and "AB1" give the same bytes, "SIM:AB1", and identify as the same
        // template.
        _pending?.TrySetResult(Encoding.UTF8.GetBytes("SIM:" + code.Trim().ToUpperInvariant()));
    }

    public Task<byte[]> ReadAsync(CancellationToken ct)
    {
        // Continuations run asynchronously so SubmitSimulatedTouch, called from the UI, does not
        // run the reader's awaiters inline.
        var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = tcs;
        // The registration is never disposed; cancelling after completion is harmless because
        // TrySetCanceled then does nothing.
        ct.Register(() => tcs.TrySetCanceled(ct));
        return tcs.Task;
    }

    public Task<byte[]> EnrollAsync(int fingerIndex, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("MODO TESTE: digite um código na caixa vermelha e clique em Simular toque.");
        return ReadAsync(ct);
    }

    public int Identify(byte[] probe, IReadOnlyList<byte[]> candidates)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(candidates);
        for (var i = 0; i < candidates.Count; i++)
            if (probe.AsSpan().SequenceEqual(candidates[i])) return i;
        return -1;
    }

    public int IdentifyEnrolled(byte[] enrolledTemplate, IReadOnlyList<byte[]> candidates)
        => Identify(enrolledTemplate, candidates);

    public void Dispose() { }
}
