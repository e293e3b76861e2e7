/*
 * Enumerates the four kinds of punch in a workday, with fixed integer values.
 */
namespace Ponto.Shared;

public enum EntryType
{
    Entrada = 0,
    SaidaIntervalo = 1,
    RetornoIntervalo = 2,
    Saida = 3
}
