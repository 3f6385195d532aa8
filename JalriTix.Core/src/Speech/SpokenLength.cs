/*
 * Chooses full or short spoken output. Full is declared first, so it is the default value.
 */
namespace JalriTix.Core.Speech;

public enum SpokenLength
{
    Full,
    Short,
}
