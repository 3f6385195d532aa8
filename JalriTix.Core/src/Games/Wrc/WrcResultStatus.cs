namespace JalriTix.Core.Games.Wrc;

/// <summary>The game's stage_result_status: none while driving, ok once finished; other values are named by <see cref="WrcIds"/>.</summary>
public enum WrcResultStatus
{
    None = 0,
    Ok = 1,
}
