/*
 * Builds the login screen's control tree in code. A left column holds the branding, the
 * installation identity and a status footer. The right area holds a top bar, the sign-in form, a
 * numeric keypad and a panel about the terminal. Almost every text, visibility flag and command is
 * a binding path resolved against the DataContext, which the constructor sets to a LoginViewModel.
 * The named fields stay null until the builders that InitializeComponent calls assign them, and
 * only then are they registered in the view's name scope. The constructor moves focus to the
 * password box when the login is set from outside, and OnKeyDown offers keys pressed outside the
 * text boxes to the view model first.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;
using Solretor.Licensing;

namespace Solretor.Desktop.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Each field is assigned by one builder and carries a Name equal to the field name.
    /// InitializeComponent registers the fields under that Name, so every field here must have its
    /// Name set before registration.
    /// </summary>
    private Border DesktopUpdateBanner = null!;
    private TextBlock ServerStatus = null!;
    private TextBlock InstallationName = null!;
    private TextBlock UnitName = null!;
    private TextBlock ShiftRow = null!;
    private TextBlock AttractionRow = null!;
    private TextBlock ClockText = null!;
    private MessageBanner DemoNote = null!;
    private ItemsControl RecentOperators = null!;
    private TextBox LoginBox = null!;
    private TextBox PasswordBox = null!;
    private Button LoginButton = null!;
    private Grid Keypad = null!;
    private Button BackspaceKey = null!;
    private StackPanel TerminalPanel = null!;

    public LoginView(LoginViewModel vm) : this()
    {
        // The builders use relative binding paths only, so setting DataContext here is what gives
        // every binding in the tree its source.
        DataContext = vm;

        // This check always passes for the vm passed in. Once a non-blank login code is set from
        // outside the login box, focus moves to the password box, so picking a recent operator
        // leads straight into the password while a login being typed stays in its box. The
        // handler stays attached for as long as the view model lives.
        if (DataContext is LoginViewModel loginModel)
        {
            loginModel.PropertyChanged += (_, args) =>
            {
                // The login box binds Login two-way, so each keystroke typed into it raises this
                // event too. The IsFocused test is what tells typing apart from a value set
                // elsewhere.
                if (args.PropertyName == nameof(LoginViewModel.Login)
                    && !string.IsNullOrWhiteSpace(loginModel.Login)
                    && !LoginBox.IsFocused)
                    PasswordBox.Focus();
            };
        }
    }

    /// <summary>
    /// Both key bindings go through the view's own DataContext, so they follow whichever view model
    /// is set. The Enter gesture runs the same LoginCommand as the login button.
    /// </summary>
    private void InitializeComponent()
    {
        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse("Enter"),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.LoginCommand") { Source = this }, // a KeyBinding has no DataContext
        });
        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse("F9"),
            [!KeyBinding.CommandProperty] = new Binding("DataContext.ChangeServerCommand") { Source = this }, // a KeyBinding has no DataContext
        });

        Content = new DockPanel
        {
            Children = { BuildBrandColumn(), BuildLoginArea() },
        };

        var names = new NameScope();
        foreach (var named in new StyledElement[]
                 {
                     DesktopUpdateBanner, ServerStatus, InstallationName, UnitName, ShiftRow, AttractionRow,
                     ClockText, DemoNote, RecentOperators, LoginBox, PasswordBox, LoginButton, Keypad,
                     BackspaceKey, TerminalPanel,
                 })
            names.Register(named.Name!, named);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Returns a 420-pixel column docked left. Inside it, a DockPanel docks the brand row to the
    /// top and the footer to the bottom. The identity block is added last, so it fills the space
    /// between them and is centred vertically there.
    /// </summary>
    private Border BuildBrandColumn()
    {
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Solretor.Desktop/Assets/solretor.png"))),
            Width = 34,
            Height = 34,
            [AutomationProperties.NameProperty] = "Logotipo do Solretor",
        };
        // The logo is drawn at 34 by 34, so the bitmap is scaled to that size with high-quality
        // interpolation.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var brand = new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Top,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                logo,
                new TextBlock
                {
                    Text = "Solretor",
                    Foreground = Brushes.White,
                    FontSize = 17,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // The whole banner stays hidden unless HasDesktopUpdate is true. Inside it, the error line
        // uses ObjectConverters.IsNotNull, so any non-null DesktopUpdateError shows that line,
        // even an empty one.
        DesktopUpdateBanner = new Border
        {
            Name = "DesktopUpdateBanner",
            [!Visual.IsVisibleProperty] = new Binding("HasDesktopUpdate"),
            Background = ResourceBrush("ChromeDividerBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("DesktopUpdateText"),
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new Button
                    {
                        Classes = { "chrome", "primary" },
                        Content = "Atualizar caixa agora",
                        [!Button.CommandProperty] = new Binding("UpdateDesktopCommand"),
                        [AutomationProperties.NameProperty] = "Atualizar caixa agora",
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("DesktopUpdateError"),
                        [!Visual.IsVisibleProperty] = new Binding("DesktopUpdateError") { Converter = ObjectConverters.IsNotNull },
                        Foreground = new ImmutableSolidColorBrush(0xFFFFB4A8),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };

        ServerStatus = new TextBlock
        {
            Name = "ServerStatus",
            Classes = { "status" },
            [!TextBlock.TextProperty] = new Binding("ServerStatusText"),
        };
        // The "ok" and "bad" classes are bound on their own, so each follows its own flag. When
        // neither flag is true, the text keeps only the plain "status" style.
        ServerStatus.BindClass("ok", new Binding("IsServerConnected"), null!);
        ServerStatus.BindClass("bad", new Binding("IsServerUnreachable"), null!);

        // Only this run is bound; the label and the space before it are fixed inlines. A change to
        // LicenseText therefore rewrites just the trailing part of the line.
        var licenseRun = new Run { [!Run.TextProperty] = new Binding("LicenseText") };
        var license = new TextBlock
        {
            Classes = { "status" },
            Inlines = new InlineCollection { new Run("licença"), " ", licenseRun },
        };
        license.BindClass("warn", new Binding("IsLicenseWarning"), null!);

        // Despite the variable's name, this line shows the ClientVersion value.
        var sync = new TextBlock
        {
            Classes = { "status" },
            [!TextBlock.TextProperty] = new Binding("ClientVersion"),
        };

        // The top border of one pixel draws a divider between the identity block above and the
        // status items.
        var statusLine = new Border
        {
            BorderBrush = ResourceBrush("ChromeDividerBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 16, 0, 0),
            Margin = new Thickness(0, 16, 0, 0),
            Child = new StackPanel
            {
                Spacing = 8,
                Orientation = Orientation.Horizontal,
                Children = { ServerStatus, license, sync },
            },
        };

        // The update banner comes first, so it sits above the status line when shown. A StackPanel
        // gives no space to invisible children, so a hidden banner leaves no gap.
        var footer = new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Spacing = 10,
            Children =
            {
                DesktopUpdateBanner,
                statusLine,
                new TextBlock
                {
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Opera sem internet. Tudo roda na rede do restaurante.",
                },
            },
        };

        InstallationName = new TextBlock
        {
            Name = "InstallationName",
            [!TextBlock.TextProperty] = new Binding("InstallationName"),
            Foreground = Brushes.White,
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            LineHeight = 34,
            TextWrapping = TextWrapping.Wrap,
        };

        // The unit name has the same size as the installation name but a chrome colour. It is
        // hidden unless HasUnitName is true.
        UnitName = new TextBlock
        {
            Name = "UnitName",
            [!TextBlock.TextProperty] = new Binding("UnitName"),
            [!Visual.IsVisibleProperty] = new Binding("HasUnitName"),
            Foreground = ResourceBrush("ChromeTextBrush"),
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            LineHeight = 34,
            TextWrapping = TextWrapping.Wrap,
        };

        // InfoValue creates unnamed blocks, so the names are set here afterwards, in time for the
        // name-scope registration. The terminal and server values get no name and no field.
        ShiftRow = InfoValue("ShiftText");
        ShiftRow.Name = "ShiftRow";
        AttractionRow = InfoValue("AttractionText");
        AttractionRow.Name = "AttractionRow";

        // The shift and attraction rows pass "HasHouse" to InfoRow, so both disappear together
        // with the "Neste terminal" panel, which is bound to the same flag.
        var identity = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                InstallationName,
                UnitName,
                new StackPanel
                {
                    Spacing = 5,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children =
                    {
                        InfoRow("Terminal", InfoValue("TerminalName")),
                        InfoRow("Servidor", InfoValue("ServerAddressText")),
                        InfoRow("Turno", ShiftRow, "HasHouse"),
                        InfoRow("Atração de hoje", AttractionRow, "HasHouse"),
                    },
                },
            },
        };

        return new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Width = 420,
            Background = ResourceBrush("HeaderBrush"),
            Padding = new Thickness(34, 34, 34, 22),
            Child = new DockPanel { Children = { brand, footer, identity } },
        };
    }

    /// <summary>
    /// Builds the right-hand area: a 42-pixel top bar docked to the top, and then the body grid,
    /// which as the last child fills the rest.
    /// </summary>
    private DockPanel BuildLoginArea()
    {
        var changeServer = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Trocar servidor  F9",
            [!Button.CommandProperty] = new Binding("ChangeServerCommand"),
            [AutomationProperties.NameProperty] = "Trocar servidor",
        };

        // The clock has no binding and no text here, so its Text stays empty unless something sets
        // it through this field or its registered name.
        ClockText = new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Right,
            Name = "ClockText",
            Classes = { "num" },
            FontWeight = FontWeight.Normal,
            Foreground = ResourceBrush("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };

        // Two children are docked right, so the first one, the server button, sits at the far edge
        // and the clock sits just to its left. The eyebrow title is the last child and fills what
        // remains.
        var topBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Height = 42,
            Padding = new Thickness(20, 0),
            BorderBrush = ResourceBrush("BorderBrushSoft"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel
            {
                Children =
                {
                    changeServer,
                    ClockText,
                    new TextBlock
                    {
                        Classes = { "eyebrow" },
                        Text = "Entrar no terminal",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };

        // The keypad column is a fixed 300 pixels, there is a 16-pixel gap, and the sign-in column
        // takes the rest. For example, a 1280-pixel window leaves 860 pixels after the 420-pixel
        // brand column. Removing the 40 pixels of margin gives 820, and the sign-in column gets
        // 820 − 316 = 504.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,300"),
            Margin = new Thickness(20),
            Children = { BuildSignInColumn(), BuildKeypadColumn() },
        };

        return new DockPanel { Children = { topBar, body } };
    }

    private DockPanel BuildSignInColumn()
    {
        DemoNote = new MessageBanner
        {
            Name = "DemoNote",
            Kind = BannerKind.Warning,
            [!MessageBanner.TextProperty] = new Binding("DemoNote"),
            Margin = new Thickness(0, 0, 0, 10),
        };

        // Each item is built by BuildRecentOperatorItem, and the items are laid out by the
        // adaptive panel, which has up to two columns.
        RecentOperators = new ItemsControl
        {
            Name = "RecentOperators",
            [!ItemsControl.ItemsSourceProperty] = new Binding("People"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildRecentOperatorsPanel),
            ItemTemplate = new FuncDataTemplate<RecentOperatorViewModel>((item, _) => BuildRecentOperatorItem(item)),
        };

        // The list grows up to 228 pixels and then scrolls. With horizontal scrolling disabled,
        // the viewer hands its own width to the panel, so items wrap into columns instead of
        // stretching sideways. The list is hidden unless HasPeople is true.
        var recent = new ScrollViewer
        {
            MaxHeight = 228,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            [!Visual.IsVisibleProperty] = new Binding("HasPeople"),
            Content = RecentOperators,
        };

        // TextBox.Text binds two-way by default, so typing writes straight into Login and triggers
        // the constructor's PropertyChanged handler.
        LoginBox = new TextBox
        {
            Name = "LoginBox",
            [!TextBox.TextProperty] = new Binding("Login"),
            FontSize = 16,
            Padding = new Thickness(12, 10),
            [AutomationProperties.NameProperty] = "Usuário",
        };

        // PasswordChar only masks what is drawn on screen; the bound Password value holds the
        // characters as typed.
        PasswordBox = new TextBox
        {
            Name = "PasswordBox",
            [!TextBox.TextProperty] = new Binding("Password"),
            PasswordChar = '•',
            FontSize = 16,
            Padding = new Thickness(12, 10),
            BorderBrush = ResourceBrush("PrimaryBrush"),
            BorderThickness = new Thickness(2),
            [AutomationProperties.NameProperty] = "Senha",
        };

        // The grid has two equal columns with a 10-pixel gap. The login field sits in column 0 and
        // the password field in column 2, and column 1 is only spacing.
        var credentials = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
            Margin = new Thickness(0, 16, 0, 0),
            Children =
            {
                new StackPanel
                {
                    [Grid.ColumnProperty] = 0,
                    Children =
                    {
                        new TextBlock { Classes = { "fieldLabel" }, Text = "Usuário" },
                        LoginBox,
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Children =
                    {
                        new TextBlock { Classes = { "fieldLabel" }, Text = "Senha" },
                        PasswordBox,
                    },
                },
            },
        };

        // The button runs LoginCommand, as the Enter key binding does, and the ⏎ glyph hints at
        // that shortcut. The caption comes from LoginButtonText, so the view model can change it.
        LoginButton = new Button
        {
            Name = "LoginButton",
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 46,
            FontSize = 15,
            Margin = new Thickness(0, 14, 0, 0),
            [!Button.CommandProperty] = new Binding("LoginCommand"),
            [AutomationProperties.NameProperty] = "Entrar",
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LoginButtonText"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Classes = { "num" },
                        FontWeight = FontWeight.Normal,
                        FontSize = 11,
                        Opacity = 0.7,
                        Text = "⏎",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };

        // The order of the children is the order on screen, from top to bottom. The three banners
        // read ErrorMessage, InfoMessage and LicenseWarning, and the progress bar shows only while
        // IsBusy is true.
        var header = new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Top,
            Children =
            {
                DemoNote,
                new TextBlock
                {
                    Text = "Quem está assumindo o terminal?",
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 14),
                    Text = "Caixa, garçom, cozinha ou gerência: escolha seu nome ou digite o login. O papel vem do seu cadastro, a senha é pessoal e o turno fica registrado com ela.",
                },
                recent,
                credentials,
                LoginButton,
                new MessageBanner
                {
                    Kind = BannerKind.Error,
                    [!MessageBanner.TextProperty] = new Binding("ErrorMessage"),
                    Margin = new Thickness(0, 10, 0, 0),
                },
                new MessageBanner
                {
                    Kind = BannerKind.Info,
                    [!MessageBanner.TextProperty] = new Binding("InfoMessage"),
                },
                new MessageBanner
                {
                    Kind = BannerKind.Warning,
                    [!MessageBanner.TextProperty] = new Binding("LicenseWarning"),
                },
                new ProgressBar
                {
                    IsIndeterminate = true,
                    [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                    Margin = new Thickness(0, 6, 0, 0),
                },
            },
        };

        // This hint is docked to the bottom of the sign-in column, below the header, with a
        // divider above it.
        var hint = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            BorderBrush = ResourceBrush("BorderBrushSoft"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Child = new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Text = "Esqueceu a senha? O gerente redefine em Gestão › Pessoas.",
            },
        };

        // The empty Panel is the last child and takes the fill slot. Without it, the hint would be
        // the last child: it would stretch over the middle instead of staying pinned to the
        // bottom.
        return new DockPanel
        {
            [Grid.ColumnProperty] = 0,
            Children = { header, hint, new Panel() },
        };
    }

    /// <summary>
    /// Builds the keypad and the terminal panel for the 300-pixel column. The keypad grid
    /// interleaves 6-pixel gap rows and columns, so keys sit only at even indices 0, 2, 4 and 6.
    /// </summary>
    private DockPanel BuildKeypadColumn()
    {
        Keypad = new Grid
        {
            Name = "Keypad",
            Margin = new Thickness(8),
            ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto,6,Auto,6,Auto"),
        };

        for (var index = 0; index < 9; index++)
            Keypad.Children.Add(KeypadKey((index + 1).ToString(), index / 3 * 2, index % 3 * 2));
        // Zero takes the middle of the bottom row and backspace takes the right; the left cell of
        // row 6 stays empty.
        Keypad.Children.Add(KeypadKey("0", 6, 2));

        BackspaceKey = new Button
        {
            [Grid.RowProperty] = 6,
            [Grid.ColumnProperty] = 4,
            Name = "BackspaceKey",
            Classes = { "key" },
            Content = "⌫",
            [!Button.CommandProperty] = new Binding("BackspaceCommand"),
            [AutomationProperties.NameProperty] = "Apagar o último caractere da senha",
        };
        Keypad.Children.Add(BackspaceKey);

        // The muted hint is docked right and comes first, so the "Teclado" title fills the rest of
        // the header.
        var keypadHead = new Border
        {
            Classes = { "panelHead" },
            [DockPanel.DockProperty] = Dock.Top,
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Classes = { "muted" },
                        Text = "digita na senha",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Classes = { "eyebrow" },
                        Text = "Teclado",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };

        var keypadPanel = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "panel" },
            Margin = new Thickness(0, 0, 0, 12),
            Child = new DockPanel { Children = { keypadHead, Keypad } },
        };

        // Most rows show a value bound to the view model. "Em uso por" and "Último acesso" hide
        // themselves when their Has flag is false. The printing row is both shown and marked as a
        // warning by HasPendingPrint, so it never appears without the warning style.
        TerminalPanel = new StackPanel
        {
            Name = "TerminalPanel",
            Margin = new Thickness(10, 4, 10, 8),
            Children =
            {
                new FieldList
                {
                    Children =
                    {
                        new FieldRow
                        {
                            Label = "Em uso por",
                            [!FieldRow.ValueProperty] = new Binding("SignedInText"),
                            [!Visual.IsVisibleProperty] = new Binding("HasSignedIn"),
                        },
                        new FieldRow
                        {
                            Label = "Último acesso",
                            [!FieldRow.ValueProperty] = new Binding("LastAccessText"),
                            [!Visual.IsVisibleProperty] = new Binding("HasLastAccess"),
                        },
                        new FieldRow
                        {
                            Label = "Caixa",
                            [!FieldRow.ValueProperty] = new Binding("ShiftRowText"),
                        },
                        new FieldRow
                        {
                            Label = "Atendimentos",
                            [!FieldRow.ValueProperty] = new Binding("HouseText"),
                        },
                        new FieldRow
                        {
                            Label = "Impressão",
                            [!FieldRow.ValueProperty] = new Binding("PendingPrintText"),
                            [!FieldRow.IsWarningProperty] = new Binding("HasPendingPrint"),
                            [!Visual.IsVisibleProperty] = new Binding("HasPendingPrint"),
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("HasTakeoverNote"),
                    [!TextBlock.TextProperty] = new Binding("TakeoverNote"),
                },
            },
        };

        // The whole panel, header included, is hidden unless HasHouse is true.
        var terminalInfo = new Border
        {
            Classes = { "panel" },
            [!Visual.IsVisibleProperty] = new Binding("HasHouse"),
            Child = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        Classes = { "panelHead" },
                        [DockPanel.DockProperty] = Dock.Top,
                        Child = new TextBlock { Classes = { "eyebrow" }, Text = "Neste terminal" },
                    },
                    TerminalPanel,
                },
            },
        };

        // The keypad panel is docked to the top at its natural height, and the terminal panel, as
        // the last child, fills the remaining height of the column.
        return new DockPanel
        {
            [Grid.ColumnProperty] = 2,
            Children = { keypadPanel, terminalInfo },
        };
    }

    /// <summary>
    /// All ten digit keys share AppendDigitCommand and tell it which key was pressed through the
    /// digit string, which is also the key's label. The row and column values are grid indices that
    /// already include the gap cells.
    /// </summary>
    private static Button KeypadKey(string digit, int row, int column) => new()
    {
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = column,
        Classes = { "key" },
        Content = digit,
        [!Button.CommandProperty] = new Binding("AppendDigitCommand"),
        CommandParameter = digit,
    };

    /// <summary>
    /// The value is one line of text; anything longer than the space is cut with an ellipsis rather
    /// than wrapped.
    /// </summary>
    private static TextBlock InfoValue(string path) => new()
    {
        Classes = { "num" },
        FontWeight = FontWeight.Normal,
        FontSize = 12.5,
        Foreground = ResourceBrush("BorderBrushSoft"),
        [!TextBlock.TextProperty] = new Binding(path),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// The label has a fixed width of 104 pixels, so the values in stacked rows line up. When
    /// visibleWhen is null no binding is made, and the row keeps the default of being visible.
    /// </summary>
    private static DockPanel InfoRow(string label, TextBlock value, string? visibleWhen = null)
    {
        var row = new DockPanel
        {
            Children =
            {
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Left,
                    Width = 104,
                    Text = label,
                    Foreground = ResourceBrush("ChromeMutedBrush"),
                    FontSize = 12.5,
                },
                value,
            },
        };
        if (visibleWhen is not null)
            row.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return row;
    }

    /// <summary>
    /// Looks the key up in the running application's resources for the theme variant active at that
    /// moment. It returns null when there is no application, the key is missing, or the resource is
    /// not a brush. The brush is read once during building, so later theme changes do not reach
    /// these properties.
    /// </summary>
    private static IBrush? ResourceBrush(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;

    /// <summary>
    /// The view model gets the first chance at every key press that reaches this view from outside
    /// the text boxes, which type their own keys. If it reports the key as consumed, the event is
    /// marked handled and the base class does not run. If DataContext is not a LoginViewModel, the
    /// key passes through unchanged.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Source is not TextBox && DataContext is LoginViewModel vm && vm.HandleLoginKey(e.Key))
            e.Handled = true;
        else
            base.OnKeyDown(e);
    }

    /// <summary>
    /// Up to two columns of shortcuts, each at least 200 pixels wide.
    /// </summary>
    private static Panel BuildRecentOperatorsPanel() =>
        new AdaptiveGrid { MinItemWidth = 200, MaxColumns = 2, Spacing = 8 };

    /// <summary>
    /// One shortcut: the initial in an avatar, then the name and the login with the role. The
    /// command is the list's view model's, and the operator travels as its parameter.
    /// </summary>
    private Button BuildRecentOperatorItem(RecentOperatorViewModel item)
    {
        // Inside the template, DataContext is the operator item. The command is therefore bound
        // through the RecentOperators control, whose inherited DataContext is the login view
        // model, and the item itself is passed as the parameter. Every other binding in this
        // template resolves against the item.
        var button = new Button
        {
            Classes = { "operator" },
            CommandParameter = item,
            [!Button.CommandProperty] = new Binding("DataContext.SelectOperatorCommand") { Source = RecentOperators },
            [!AutomationProperties.NameProperty] = new Binding("AccessibleName"),
        };
        // The selected class is bound separately on the button and on the avatar, so styles can
        // target each of them on its own.
        button.BindClass("selected", new Binding("IsSelected"), null!);

        var avatar = new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Classes = { "avatar" },
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Initial"),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        avatar.BindClass("selected", new Binding("IsSelected"), null!);

        button.Content = new DockPanel
        {
            Children =
            {
                avatar,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The name is trimmed with an ellipsis, so long names do not widen the
                            // item past its grid column.
                            [!TextBlock.TextProperty] = new Binding("DisplayName"),
                            FontSize = 13.5,
                            FontWeight = FontWeight.SemiBold,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            Classes = { "muted", "num" },
                            [!TextBlock.TextProperty] = new Binding("DetailsText"),
                            FontWeight = FontWeight.Normal,
                            FontSize = 10.5,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
            },
        };
        return button;
    }
}
