/*
 * Three live launch steps: wait, speak or give up. Wait is the default value.
 */
namespace JalriTix.Core.Speech;

public enum LiveLaunchStep
{
    Wait,
    Speak,
    GiveUp,
}
