namespace JalriTix.Core.Analysis;

/// <summary>
/// Went wrong: how often one cause of a miss happened -- a line, a control or an
/// entry problem -- over the focus corner's laps. Causes are the driver's own
/// post-lap reasons reduced to their track reference (P5/1003): over the road,
/// <c>l</c><i>number</i> and <c>c</c><i>number</i>, where number is a corner name or
/// the hash of a recce note; over a corner, a label code -- <c>c</c> is the car
/// control, <c>e</c> the entry a late cue should have fixed, and <c>l</c>, for a
/// square (0-square2), the line from there to one dead ahead. Over <c>1-hand13</c>,
/// <c>l</c> is the hand's own line recall and <c>c</c> the hand call, and those
/// letters are never labels on the hand: banding letter l and c over a hand by the
/// earshot of the card they index would have the hand carrying the line and
/// control's figures and the whole layout's cause total at 1.7M%. A habit cause is
/// one the driver reported on ordinary drives, not the practice stage -- judged as
/// against the practice stage it is usually clean.
/// </summary>
public sealed record CauseCount(string Cause, int Counted, int Possible, double Seconds, bool Habit,
                                string? Evidence = null);
