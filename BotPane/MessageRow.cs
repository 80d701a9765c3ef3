/*
 * Turns one chat message into an immutable display model for XAML binding, working out its
 * brushes, visibility flags, media kind and action buttons once, in the constructor. Nothing
 * changes after construction, so WithFontSize and WithTheme build a fresh row from the current
 * values instead. MessageTemplateSelector reads a row's direction to choose the incoming or
 * outgoing bubble template.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BotPane.Core.Telegram;
using Microsoft.UI.Xaml.Media;
using BotPane.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
namespace BotPane;
public sealed class MessageRow
{
    public MessageRow(long id, string text, string time, bool isOutgoing, double fontSize, Color accent, Color textColor, Color metaColor, ChatMedia? media = null, IReadOnlyList<InlineAction>? actions = null, string? codeLanguage = null, string? codeSource = null)
    {
        Id = id;
        Media = media;
        // Each action is tagged with this message's id, so a handler knows which message it came
        // from; a null list becomes an empty one, so ActionsVisibility is collapsed.
        Actions = actions?.Select(action => new MessageAction(action.Text, action.Url, action.Data, id)).ToList() ?? [];
        Text = text;
        Time = time;
        IsOutgoing = isOutgoing;
        CodeSource = codeSource ?? string.Empty;
        // A missing or blank language falls back to the label "code".
        CodeLanguage = string.IsNullOrWhiteSpace(codeLanguage) ? "code" : codeLanguage;
        HasCode = !string.IsNullOrEmpty(CodeSource);
        CodeFill = new SolidColorBrush(MacTheme.CodeFill(isOutgoing));
        CodeStroke = new SolidColorBrush(MacTheme.CodeStroke(isOutgoing));
        TextVisibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        CodeVisibility = HasCode ? Visibility.Visible : Visibility.Collapsed;
        FontSize = fontSize;
        AccentBrush = new SolidColorBrush(accent);
        TextBrush = new SolidColorBrush(textColor);
        MetaBrush = new SolidColorBrush(metaColor);
        BubbleFill = new SolidColorBrush(MacTheme.BubbleFill(accent, isOutgoing));
        BubbleStroke = new SolidColorBrush(MacTheme.BubbleStroke(accent, isOutgoing));
        CutoutBrush = new SolidColorBrush(MacTheme.Transcript);
        MediaName = media?.Name ?? string.Empty;
        MediaSummary = media?.Summary ?? string.Empty;
        // With no media, Kind is null and falls to the default arm, so rows without media still
        // get the document glyph.
        MediaGlyph = media?.Kind switch
        {
            MediaKind.Document => "\uE8A5",
            MediaKind.Voice or MediaKind.Audio => "\uE8D6",
            MediaKind.Video => "\uE714",
            MediaKind.Photo => "\uEB9F",
            _ => "\uE8A5"
        };
        IdentityIcon = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri($"ms-appx:///Assets/Icons/{(IsOutgoing ? "user-identity" : "audio-headset")}.svg"));
        // A photo counts as a photo only when it has a local path.
        HasPhoto = media is { Kind: MediaKind.Photo, LocalPath: not null };
        // The file view catches every media row that is neither a shown photo nor voice, audio or
        // video. For example, a Photo with a null LocalPath has HasPhoto false and HasFile true,
        // so it appears as a file.
        HasFile = media is not null && !HasPhoto && media.Kind is not (MediaKind.Voice or MediaKind.Audio or MediaKind.Video);
        // Video is grouped with voice and audio here.
        HasAudio = media is { Kind: MediaKind.Voice or MediaKind.Audio or MediaKind.Video };
        if (HasPhoto)
        {
            try
            {
                // If this throws, Photo stays null while HasPhoto and PhotoVisibility still report
                // a photo.
                Photo = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(media!.LocalPath!));
            }
            catch (Exception)
            {
                // Some image files use formats that the XAML pipeline rejects.
            }
        }
    }

    public long Id { get; }
    public ChatMedia? Media { get; }
    public List<MessageAction> Actions { get; }
    public Visibility ActionsVisibility => Actions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Microsoft.UI.Xaml.Media.ImageSource IdentityIcon { get; }
    public Microsoft.UI.Xaml.Media.Imaging.BitmapImage? Photo { get; }
    public string MediaName { get; }
    public string MediaSummary { get; }
    public string MediaGlyph { get; }
    public bool HasPhoto { get; }
    public bool HasFile { get; }
    public bool HasAudio { get; }
    public Visibility PhotoVisibility => HasPhoto ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FileVisibility => HasFile ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AudioVisibility => HasAudio ? Visibility.Visible : Visibility.Collapsed;
    public string? MediaPath => Media?.LocalPath;
    public string CodeSource { get; }
    public string CodeLanguage { get; }
    public bool HasCode { get; }
    public Visibility CodeVisibility { get; }
    public Visibility TextVisibility { get; }
    public SolidColorBrush CodeFill { get; }
    public SolidColorBrush CodeStroke { get; }
    public string Text { get; }
    public string Time { get; }
    public bool IsOutgoing { get; }
    public double FontSize { get; }
    public SolidColorBrush AccentBrush { get; }
    public SolidColorBrush TextBrush { get; }
    public SolidColorBrush MetaBrush { get; }
    public SolidColorBrush BubbleFill { get; }
    public SolidColorBrush BubbleStroke { get; }
    public SolidColorBrush CutoutBrush { get; }
    /// <summary>
    /// Only the font size changes. The colours are read back from the existing brushes, and actions
    /// are turned back into InlineAction so the constructor can re-wrap them with the same Id.
    /// </summary>
    public MessageRow WithFontSize(double size) => new(Id, Text, Time, IsOutgoing, size, AccentBrush.Color, TextBrush.Color, MetaBrush.Color, Media, Actions.Select(a => new InlineAction(a.Text, a.Url, a.Data)).ToList(), CodeLanguage, CodeSource);

    /// <summary>
    /// Reapplies the current MacTheme colours, using the Account accent for outgoing rows and the
    /// Bot accent for incoming ones, and keeps the present font size.
    /// </summary>
    public MessageRow WithTheme() => new(Id, Text, Time, IsOutgoing, FontSize, IsOutgoing ? MacTheme.Account : MacTheme.Bot, MacTheme.Text, MacTheme.Secondary, Media, Actions.Select(a => new InlineAction(a.Text, a.Url, a.Data)).ToList(), CodeLanguage, CodeSource);
}

public sealed record MessageAction(string Text, string Url, byte[] Data, long MessageId);
public sealed class MessageTemplateSelector : DataTemplateSelector
{
    public DataTemplate? IncomingTemplate { get; set; }
    public DataTemplate? OutgoingTemplate { get; set; }

    /// <summary>
    /// Any item that is not an outgoing MessageRow, including null or another type, gets
    /// IncomingTemplate.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item) => item is MessageRow { IsOutgoing: true } ? OutgoingTemplate : IncomingTemplate;
    /// <summary>
    /// The container is ignored, so both overloads choose the same template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}
