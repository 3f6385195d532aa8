/*
 * What survey work is pending. None comes first, so it is the default value.
 */
namespace JalriTix.Core.Survey;

public enum SurveyPending
{
    None,
    Answers,
    Delete,
}
