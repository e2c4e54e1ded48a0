namespace Solretor.Printing;

using System.Text;

/// <summary>
/// Lays text out in the printer's columns. Thermal printers get ESC/POS (code page 860,
/// Portuguese; bold, double size, centring, QR code and a cut at the end); A4 printers get plain
/// UTF-8 text ending in a form feed.
/// </summary>
internal sealed class TicketWriter
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;

    private readonly MemoryStream output = new();
    private readonly bool escPos;
    private readonly Encoding encoding;

    static TicketWriter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public TicketWriter(string kind)
    {
        escPos = kind != "A4";
        Width = kind switch { "THERMAL_58" => 32, "A4" => 80, _ => 48 };
        encoding = escPos ? Encoding.GetEncoding(860) : new UTF8Encoding(false);
        if (escPos)
        {
            // Initialize, then select code page PC860 (Portuguese).
            Raw(Esc, (byte)'@', Esc, (byte)'t', 3);
        }
    }

    /// <summary>Characters per line.</summary>
    public int Width { get; }

    /// <summary>Word-wrapped text, left aligned.</summary>
    public void Line(string text = "")
    {
        foreach (var line in Wrap(text, Width))
        {
            Write(line);
        }
    }

    public void Center(string text)
    {
        Align(1);
        foreach (var line in Wrap(text, Width))
        {
            Write(escPos ? line : Pad(line, Width));
        }

        Align(0);
    }

    public void Bold(string text)
    {
        Emphasis(true);
        Line(text);
        Emphasis(false);
    }

    /// <summary>Centred, bold, at double size on thermal paper (half as many columns).</summary>
    public void Title(string text)
    {
        Align(1);
        Emphasis(true);
        if (escPos)
        {
            Raw(Gs, (byte)'!', 0x11);
        }

        foreach (var line in Wrap(text, escPos ? Width / 2 : Width))
        {
            Write(escPos ? line : Pad(line, Width));
        }

        if (escPos)
        {
            Raw(Gs, (byte)'!', 0);
        }

        Emphasis(false);
        Align(0);
    }

    /// <summary>A label on the left and a value flush right; the value drops a line when both do not fit.</summary>
    public void Pair(string label, string value)
    {
        if (label.Length + 1 + value.Length > Width)
        {
            Line(label);
            label = "";
        }

        Write(label + new string(' ', Math.Max(1, Width - label.Length - value.Length)) + value);
    }

    public void Rule() => Write(new string('-', Width));

    /// <summary>A QR code (model 2, error level M) on thermal paper; the text itself on A4.</summary>
    public void Qr(string data)
    {
        if (!escPos)
        {
            Line(data);
            return;
        }

        var bytes = Encoding.ASCII.GetBytes(data);
        var stored = bytes.Length + 3;
        Align(1);
        Raw(Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
        Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)(Width > 32 ? 5 : 4));
        Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49);
        Raw(Gs, (byte)'(', (byte)'k', (byte)(stored % 256), (byte)(stored / 256), 49, 80, 48);
        Raw(bytes);
        Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
        Write("");
        Align(0);
    }

    /// <summary>Feeds the paper past the cutter and cuts (thermal), or ends the page (A4).</summary>
    public byte[] Finish()
    {
        if (escPos)
        {
            Raw(Gs, (byte)'V', 66, 3);
        }
        else
        {
            Raw((byte)'\f');
        }

        return output.ToArray();
    }

    private void Write(string line)
    {
        Raw(encoding.GetBytes(line));
        Raw((byte)'\n');
    }

    private void Align(byte alignment)
    {
        if (escPos)
        {
            Raw(Esc, (byte)'a', alignment);
        }
    }

    private void Emphasis(bool on)
    {
        if (escPos)
        {
            Raw(Esc, (byte)'E', (byte)(on ? 1 : 0));
        }
    }

    private void Raw(params byte[] bytes) => output.Write(bytes);

    private static string Pad(string line, int width) => new string(' ', Math.Max(0, (width - line.Length) / 2)) + line;

    private static IEnumerable<string> Wrap(string text, int width)
    {
        foreach (var paragraph in text.Split('\n'))
        {
            // A line that fits keeps its spacing as written (columns padded by the caller).
            if (paragraph.Length <= width)
            {
                yield return paragraph;
                continue;
            }

            // Leading spaces are kept as an indent for the paragraph's continuation lines too.
            var indent = new string(' ', Math.Min(paragraph.Length - paragraph.TrimStart(' ').Length, width / 2));
            var line = indent;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var rest = word;
                while (rest.Length > 0)
                {
                    var started = line.Length > indent.Length;
                    var room = width - line.Length - (started ? 1 : 0);
                    if (rest.Length <= room)
                    {
                        line += (started ? " " : "") + rest;
                        rest = "";
                    }
                    else if (started)
                    {
                        yield return line;
                        line = indent;
                    }
                    else
                    {
                        line += rest[..room];
                        rest = rest[room..];
                    }
                }
            }

            yield return line;
        }
    }
}
