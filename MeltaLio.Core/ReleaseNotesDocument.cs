namespace MeltaLio.Core;

public enum ReleaseNoteBlockKind
{
    Paragraph,
    Bullet,
}

/// <summary>
/// The single source of truth for what changed in a release - the update dialog and the standalone
/// "Yenilikler" window both render exactly this, so there can never be two differing change lists.
/// Every sentence is plain everyday language, because the people reading it are not developers:
/// what they can now do and what simply works better, never how the code does it. The person
/// speaking is the application itself.
/// </summary>
public sealed record ReleaseNoteBlock(ReleaseNoteBlockKind Kind, string Text);

/// <summary>
/// Lead may be null when a section has no introductory sentence.
/// </summary>
public sealed record ReleaseNoteSection(
    string Title,
    string? Lead,
    IReadOnlyList<ReleaseNoteBlock> Blocks);

/// <summary>
/// One release: its version and summary, the sections shown to the user, and a PageUrl.
/// </summary>
public sealed record ReleaseNotesDocument(
    string Version,
    string Summary,
    IReadOnlyList<ReleaseNoteSection> Sections,
    string PageUrl);
