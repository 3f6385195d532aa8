/*
 * One spot a trend section lists; equality compares all four values.
 */
namespace JalriTix.Core.Analysis;

public sealed record TrendSpot(string Name, string Where, double ApexMetres, string Shares);
