/*
 * Holds a money amount as whole cents in a long. Plus, Minus and Times use checked arithmetic, so
 * overflow throws instead of wrapping. Rates, proportions and even splits round or spread cents in
 * fixed ways, and Display renders Brazilian-style text.
 */
using System.Buffers;
using System.Globalization;

namespace Solretor.ServiceDefaults;

public readonly record struct Money(long Cents) : IComparable<Money>
{
    public static readonly Money Zero = new(0);

    public static Money OfCents(long cents) => new(cents);

    public Money Plus(Money other) => new(checked(Cents + other.Cents));

    public Money Minus(Money other) => new(checked(Cents - other.Cents));

    public Money Times(int quantity) => new(checked(Cents * quantity));

    // round-half-up (arredonda pra cima no .5)
    public Money ApplyRate(decimal rate)
    {
        if (rate == 0m) return Zero;
        // Midpoints round away from zero, so 5 cents at rate 0.5 gives 3, and -5 gives -3.
        var rounded = Math.Round((decimal)Cents * rate, 0, MidpointRounding.AwayFromZero);
        return new Money((long)rounded);
    }

    // round-half-up
    // Resultado exato do produto em `Int128` + desempate pela magnitude do resto (não por `numerador % denominador`,
    // que truncaria toward zero e misarredondaria em `part` negativo).
    public Money Proportion(long part, long whole)
    {
        if (whole == 0) return Zero;
        var numerator = (Int128)Cents * part;
        var (quotient, remainder) = Int128.DivRem(numerator, whole);
        // For 10 cents and part/whole 1/4, the quotient is 2 with remainder 2. Since 2*2 >= 4, it
        // rounds to 3. With -10 the signs differ, so it becomes -3.
        if (Int128.Abs(remainder) * 2 >= Int128.Abs(whole))
            quotient += (numerator < 0) != (whole < 0) ? -1 : 1;
        return new Money((long)quotient);
    }

    public long[] SplitEvenly(int parts)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(parts);
        var baseEach = Cents / parts;
        var remainder = Cents % parts;
        var result = new long[parts];
        for (var i = 0; i < parts; i++)
            result[i] = baseEach + (i < Math.Abs(remainder) ? Math.Sign(remainder) : 0);
        return result;
    }

    public Money ClampAtZero() => Cents < 0 ? Zero : this;

    public bool IsZero => Cents == 0;

    public string Display()
    {
        var abs = Math.Abs((decimal)Cents) / 100m;
        var formatted = abs.ToString("#,0.00", CultureInfo.InvariantCulture);

        // Swaps the invariant separators, so 123456 cents turns "1,234.56" into "1.234,56".
        var buffer = string.Create(formatted.Length, formatted, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                span[i] = source[i] switch
                {
                    ',' => '.',
                    '.' => ',',
                    var other => other
                };
            }
        });

        // The sign goes before the symbol, as in "-R$ 1.234,56".
        return $"{(Cents >= 0 ? "" : "-")}R$ {buffer}";
    }

    public bool IsNegative => Cents < 0;

    public int CompareTo(Money other) => Cents.CompareTo(other.Cents);
}
