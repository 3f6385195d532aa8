/*
 * Picks metric or imperial units. Metric is declared first, so it is the default value.
 */
namespace JalriTix.Core.Analysis;

public enum UnitSystem
{
    Metric,
    Imperial,
}
