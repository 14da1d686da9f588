/*
 * Splits text around case-insensitive occurrences of a search query and renders each piece as a
 * Run. Matches are painted with a yellow background and bold dark text. Changing either SourceText
 * or Query rebuilds all inlines through Segments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorleNix;

/// <summary>
/// One piece of the source text, with whether it matched the query.
/// </summary>
readonly record struct HighlightedSegment(string Text,bool IsMatch);

/// <summary>Display-only receipt text. Receipt/history business records and Catalog names are immutable here.</summary>
sealed class SearchHighlightTextBlock:TextBlock
{
    public static readonly DependencyProperty SourceTextProperty=DependencyProperty.Register(nameof(SourceText),typeof(string),typeof(SearchHighlightTextBlock),new PropertyMetadata("",Changed));
    public static readonly DependencyProperty QueryProperty=DependencyProperty.Register(nameof(Query),typeof(string),typeof(SearchHighlightTextBlock),new PropertyMetadata("",Changed));
    public string SourceText { get=>(string)GetValue(SourceTextProperty); set=>SetValue(SourceTextProperty,value); }
    public string Query { get=>(string)GetValue(QueryProperty); set=>SetValue(QueryProperty,value); }
    /// <summary>
    /// Shared callback for both properties. It re-renders the whole block.
    /// </summary>
    static void Changed(DependencyObject value,DependencyPropertyChangedEventArgs _)=>((SearchHighlightTextBlock)value).Render();
    void Render()
    {
        Inlines.Clear();
        foreach(var segment in Segments(SourceText??"",Query??"")) {
            var run=new Run(segment.Text);
            if(segment.IsMatch) {
                run.Background=new SolidColorBrush(Color.FromRgb(255,224,102));
                run.Foreground=new SolidColorBrush(Color.FromRgb(37,49,61));
                run.FontWeight=FontWeights.Bold;
            }
            Inlines.Add(run);
        }
    }
    /// <summary>
    /// Scans left to right with ordinal case-insensitive IndexOf and does not overlap matches. For
    /// example, text "abcABC" with query "bc" gives "a", "bc" (match), "A", "BC" (match). Each
    /// matched slice keeps the casing of the text.
    /// </summary>
    internal static IReadOnlyList<HighlightedSegment> Segments(string text,string query)
    {
        // Empty text yields no segments. A query that is blank after trimming yields the whole
        // text, unmatched.
        if(text.Length==0) return Array.Empty<HighlightedSegment>();
        query=query.Trim();
        if(query.Length==0) return new[] { new HighlightedSegment(text,false) };
        var result=new List<HighlightedSegment>();
        int cursor=0;
        while(cursor<text.Length) {
            int match=text.IndexOf(query,cursor,StringComparison.OrdinalIgnoreCase);
            if(match<0) { result.Add(new(text[cursor..],false)); break; }
            if(match>cursor) result.Add(new(text[cursor..match],false));
            result.Add(new(text.Substring(match,query.Length),true));
            // Moving past the match guarantees progress, since the query is non-empty here.
            cursor=match+query.Length;
        }
        return result;
    }
}
