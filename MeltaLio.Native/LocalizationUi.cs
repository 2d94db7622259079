/*
 * Runs the text of an Avalonia logical tree through Localization.T. Apply walks the tree
 * recursively, and Translate rewrites a TextBox watermark, TextBlock text, string content and
 * string tooltip. A per-control snapshot keeps the untranslated source, so a later Apply, for
 * example after a language change, translates from the source and not from earlier output.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using MeltaLio.Core;

namespace MeltaLio.Native;

public static class LocalizationUi
{
    /// <summary>
    /// Weak keys let a snapshot be collected along with its control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, TextSnapshot> Applied = new();

    private sealed class TextSnapshot
    {
        public string Source = "", Text = "";
        public string TipSource = "", Tip = "";
    }

    public static void Apply(ILogical root)
    {
        foreach (var child in root.LogicalChildren)
        {
            // Neither the ItemsControl nor anything below it is translated or visited.
            if (child is ItemsControl) continue;
            if (child is Control control) Translate(control);
            Apply(child);
        }
    }

    private static void Translate(Control control)
    {
        var snapshot = Applied.GetValue(control, _ => new TextSnapshot());
        // Only the first matching case runs, and TextBox is tested first; empty or null text is
        // left alone.
        switch (control)
        {
            case TextBox { Watermark: { Length: > 0 } value }:
                // The snapshot holds the source text and the text last written here; text that
                // differs was set elsewhere and becomes the new source.
                if (value != snapshot.Text) snapshot.Source = value;
                ((TextBox)control).Watermark = snapshot.Text = Localization.T(snapshot.Source);
                break;
            case TextBlock { Text: { Length: > 0 } value }:
                // With source "Save" written as "Speichern", a later pass sees "Speichern" equal
                // to snapshot.Text and translates "Save" again.
                if (value != snapshot.Text) snapshot.Source = value;
                ((TextBlock)control).Text = snapshot.Text = Localization.T(snapshot.Source);
                break;
            case ContentControl { Content: string { Length: > 0 } value }:
                if (value != snapshot.Text) snapshot.Source = value;
                ((ContentControl)control).Content = snapshot.Text = Localization.T(snapshot.Source);
                break;
        }
        // Tooltips are handled apart from the switch, with their own source and last-written text.
        if (ToolTip.GetTip(control) is string { Length: > 0 } tip)
        {
            if (tip != snapshot.Tip) snapshot.TipSource = tip;
            ToolTip.SetTip(control, snapshot.Tip = Localization.T(snapshot.TipSource));
        }
    }
}
