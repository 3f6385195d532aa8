namespace JalriTix.Core.Knowledge;

/// <summary>
/// One article in the built-in knowledge base: plain Markdown with a small
/// header block naming the metadata, for example:
///
///   ---
///   title: Wings and downforce
///   category: Car setup
///   tags: setup
///   ---
///   Body in Markdown...
///
/// User notes are stored as files in the same shape, so built-in and user
/// articles are read, searched, and rendered exactly the same way.
/// </summary>
public sealed record Article(
    string Id,
    string Title,
    string Category,
    string Summary,
    string[] Tags,
    string Body,
    bool UserNote,
    string? StageKey,
    DateTime UpdatedUtc);
