using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Solretor.Desktop.Controls;

public enum BannerKind { Info, Warning, Error, Success }

/// <summary>
/// Banner de mensagem embutida no fluxo da página (não um diálogo modal), para
/// apontar erros e avisos sem quebrar o fluxo de preenchimento.
///
/// A lógica de visibilidade/classe fica em <see cref="Refresh"/> (chamada pelos
/// class handlers de Text/Kind) em vez de no ViewModel, para que o controle siga
/// utilizável em qualquer DataContext.
/// </summary>
public class MessageBanner : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<MessageBanner, string?>(nameof(Text));

    public static readonly StyledProperty<BannerKind> KindProperty =
        AvaloniaProperty.Register<MessageBanner, BannerKind>(
            nameof(Kind), BannerKind.Info);

    /// <summary>
    /// Read-only outside the control; only Refresh sets it, from Kind.
    /// </summary>
    public static readonly DirectProperty<MessageBanner, string> PrefixProperty =
        AvaloniaProperty.RegisterDirect<MessageBanner, string>(
            nameof(Prefix), o => o.Prefix);

    private string _prefix = "Informação:";

    static MessageBanner()
    {
        // Both handlers run the same refresh, so visibility, prefix and pseudo-classes never fall
        // out of step with either property.
        TextProperty.Changed.AddClassHandler<MessageBanner>((b, _) => b.Refresh());
        KindProperty.Changed.AddClassHandler<MessageBanner>((b, _) => b.Refresh());
    }

    public MessageBanner()
    {
        // The class handlers fire only on change, so the defaults (empty text, Info) would
        // otherwise never be applied.
        Refresh();
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public BannerKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Rótulo em negrito ("Erro:", "Atenção:", "Informação:", "Pronto:")
    /// que precede o texto do banner.</summary>
    public string Prefix
    {
        get => _prefix;
        private set => SetAndRaise(PrefixProperty, ref _prefix, value);
    }

    private void Refresh()
    {
        // Whitespace-only text hides the banner just as null does.
        IsVisible = !string.IsNullOrWhiteSpace(Text);
        // Any value outside the named cases falls back to the Info label.
        Prefix = Kind switch
        {
            BannerKind.Error => "Erro:",
            BannerKind.Warning => "Atenção:",
            BannerKind.Success => "Pronto:",
            _ => "Informação:",
        };
        // Exactly one of the four pseudo-classes is set for a defined kind, so the styles can
        // target each kind alone.
        PseudoClasses.Set(":error", Kind == BannerKind.Error);
        PseudoClasses.Set(":warning", Kind == BannerKind.Warning);
        PseudoClasses.Set(":success", Kind == BannerKind.Success);
        PseudoClasses.Set(":info", Kind == BannerKind.Info);
    }
}
