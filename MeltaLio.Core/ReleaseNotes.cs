/*
 * Turns an embedded markdown changelog into a ReleaseNotesDocument without any network access.
 * Parse walks the lines once: text before the first heading becomes the summary, and each ## or
 * ### heading opens a section of paragraph and bullet blocks. Installation sections are dropped.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>Kuruluma gömülü CHANGELOG kaynağından sürüm notu belgesi çıkarır; ağ erişimi yoktur.</summary>
public static class ReleaseNotes
{
    private const string SiteUrl = "https://media-app.example";
    private static readonly string[] SkippedSections = ["Kurulum", "Installation", "Install"];
    private static readonly Regex BoldLead = new(@"^\*\*(?<lead>[^*]+)\*\*", RegexOptions.CultureInvariant);

    /// <summary>
    /// For version 1.2 and language en, this gives the site address plus /en/changelog#v1.2; other
    /// languages get no /en part.
    /// </summary>
    public static string PageUrl(string version, string language)
        => SiteUrl + (language == "en" ? "/en" : "") + "/changelog#v" + version;

    public static ReleaseNotesDocument? Load(string version, string language)
    {
        // Falls back to the Turkish resource, yet the page link still uses the requested language.
        var markdown = ReadResource($"v{version}.{language}.md")
                       ?? ReadResource($"v{version}.tr.md");
        return string.IsNullOrWhiteSpace(markdown) ? null : Parse(version, markdown, language);
    }

    private static string? ReadResource(string name)
    {
        const string prefix = "release-notes/";
        try
        {
            using var stream = typeof(ReleaseNotes).Assembly.GetManifestResourceStream(prefix + name);
            if (stream is null) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            AppLog.Write("Sürüm notları okunamadı", ex);
            return null;
        }
    }

    public static ReleaseNotesDocument Parse(string version, string markdown, string language = "tr")
    {
        var sections = new List<ReleaseNoteSection>();
        var summary = new List<string>();
        string? title = null;
        var blocks = new List<ReleaseNoteBlock>();
        var paragraph = new StringBuilder();
        var skipping = false;

        // Text that comes before any heading goes to the summary, text in a skipped section is
        // discarded, and any other text becomes a paragraph block.
        void CloseParagraph()
        {
            if (paragraph.Length == 0) return;
            var text = paragraph.ToString().Trim();
            paragraph.Clear();
            if (skipping || text.Length == 0) return;
            if (title is null) { summary.Add(text); return; }
            blocks.Add(new ReleaseNoteBlock(ReleaseNoteBlockKind.Paragraph, text));
        }

        void CloseSection()
        {
            CloseParagraph();
            // Sections left without blocks are omitted; blocks is copied because the same list is
            // cleared and reused.
            if (title is not null && !skipping && blocks.Count > 0)
                sections.Add(new ReleaseNoteSection(title, FindLead(blocks), blocks.ToList()));
            blocks.Clear();
        }

        foreach (var raw in StripFrontMatter(markdown.Replace("\r\n", "\n")).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.StartsWith("## ", StringComparison.Ordinal) || line.StartsWith("### ", StringComparison.Ordinal))
            {
                CloseSection();
                title = line.TrimStart('#').Trim();
                // skipping stays set until the next heading, so every line under an installation
                // heading is ignored.
                skipping = SkippedSections.Any(name => title.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            else if (line.Trim().Length == 0)
            {
                CloseParagraph();
            }
            else
            {
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
                {
                    CloseParagraph();
                    // Bullets that come before the first heading are dropped rather than added to
                    // the summary.
                    if (!skipping && title is not null)
                        blocks.Add(new ReleaseNoteBlock(ReleaseNoteBlockKind.Bullet, trimmed[2..].Trim()));
                }
                else
                {
                    // Consecutive non-blank lines are joined with single spaces into one
                    // paragraph.
                    if (paragraph.Length > 0) paragraph.Append(' ');
                    paragraph.Append(line.Trim());
                }
            }
        }
        // Flushes the final section, which no later heading closes.
        CloseSection();

        return new ReleaseNotesDocument(
            version,
            summary.Count == 0 ? null : string.Join(" ", summary),
            sections,
            PageUrl(version, language));
    }

    // İç şablon notlarında başlık üstü kalan YAML ön maddesi, sürüm notu metnine karışmasın diye atlanır.
    private static string StripFrontMatter(string markdown)
    {
        if (!markdown.StartsWith("---\n", StringComparison.Ordinal)) return markdown;
        // Searching from index 4 keeps the opening fence from matching as the closing one; without
        // a closing fence the text is kept whole.
        var end = markdown.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        return end < 0 ? markdown : markdown[(end + 5)..];
    }

    /// <summary>Maddelerde “**Kısa etiket**” biçiminde lider başlık varsa onu bölüm etiketi sayar.</summary>
    private static string? FindLead(IEnumerable<ReleaseNoteBlock> blocks)
    {
        foreach (var block in blocks)
        {
            var match = BoldLead.Match(block.Text);
            // The first block that starts with a bold run wins; '**New player:** text' yields 'New
            // player'.
            if (match.Success) return match.Groups["lead"].Value.Trim().TrimEnd('.', ':', ' ');
        }
        return null;
    }
}
