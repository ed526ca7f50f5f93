using System.Globalization;

namespace PelvoDor.Core;

/// <summary>Which of CLDR's plural categories a number is, by each language's rule for that.
/// <P/>
/// .NET supplies none of these rules, so they are written out here.</summary>
/// <remarks>The integer-and-fraction description of the number each rule reads is CLDR's own,
/// computed from the value as it was written rather than from a double, since a double cannot
/// tell <c>1</c> from <c>1.0</c>.</remarks>
internal static class PluralRules
{
    /// <summary>
    /// Languages that share a rule share a method. Every code not listed gets Unchanging, so every
    /// number is Other.
    /// </summary>
    public static Func<PluralOperands, PluralCategory> For(string language) => AppLanguage.LanguageOf(language) switch
    {
        "ar" => Arabic,
        "cs" => Czech,
        "da" => Danish,
        "en" or "de" or "nl" or "sv" => English,
        "it" => Italian,
        "es" => Spanish,
        "fr" or "pt" => French,
        "hi" => Hindi,
        "lt" => Lithuanian,
        "pl" => Polish,
        "ru" or "uk" => Russian,
        "tr" => Turkish,
        "he" => Hebrew,
        _ => Unchanging,
    };

    /// <summary>Any language without a rule here: its one form says every number, so
    /// <see cref="PluralCategory.Other"/> is always the answer.</summary>
    private static PluralCategory Unchanging(PluralOperands number) => PluralCategory.Other;

    /// <summary>
    /// Both the integer and the written digits count. "1" is One, but "1.0" and "1.5" are Other.
    /// </summary>
    private static PluralCategory English(PluralOperands number) =>
        number.Integer == 1 && number.HasNoFractionDigits ? PluralCategory.One : PluralCategory.Other;

    /// <summary>
    /// Unlike English, this tests the value, so "1.0" is One too.
    /// </summary>
    private static PluralCategory Turkish(PluralOperands number) => number.Is(1) ? PluralCategory.One : PluralCategory.Other;

    /// <summary>
    /// 0, "0.5" and "1.0" are One. "1.5" is Other, since its integer is 1 but it is not exactly 1.
    /// </summary>
    private static PluralCategory Hindi(PluralOperands number) => number.Integer == 0 || number.Is(1) ? PluralCategory.One : PluralCategory.Other;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. "0.5" and "1.5" are One, while 0 and 2 are Other.
    /// </summary>
    private static PluralCategory Danish(PluralOperands number) => number.Is(1) || !number.IsWhole && number.Integer is 0 or 1
        ? PluralCategory.One
        : PluralCategory.Other;

    /// <summary>
    /// 1000000 and 2000000 are Many. 1000001 and "1000000.5" are Other.
    /// </summary>
    private static PluralCategory Spanish(PluralOperands number) =>
        number.Is(1) ? PluralCategory.One
        : IsWholeMillions(number) ? PluralCategory.Many
        : PluralCategory.Other;

    private static PluralCategory French(PluralOperands number)
    {
        // Any number below 2 is One, fractions included: 0, "1.5" and "1.0".
        if (number.Integer is 0 or 1)
        {
            return PluralCategory.One;
        }

        return IsWholeMillions(number) ? PluralCategory.Many : PluralCategory.Other;
    }

    private static PluralCategory Italian(PluralOperands number) => number.Integer == 1 && number.HasNoFractionDigits
        ? PluralCategory.One
        : IsWholeMillions(number) ? PluralCategory.Many
        : PluralCategory.Other;

    /// <summary>
    /// 1 and "0.5" are One, and so is "0.0", which has a written digit. 2 is Two, "2.0" is Other.
    /// </summary>
    private static PluralCategory Hebrew(PluralOperands number) =>
        number.Integer == 1 && number.HasNoFractionDigits
        || number.Integer == 0 && !number.HasNoFractionDigits
            ? PluralCategory.One
        : number.Integer == 2 && number.HasNoFractionDigits
            ? PluralCategory.Two
        : PluralCategory.Other;

    /// <summary>Arabic's six, with the exact numbers asked about first, then the ranges the last
    /// two digits fall in.</summary>
    private static PluralCategory Arabic(PluralOperands number)
    {
        if (number.Is(0))
        {
            return PluralCategory.Zero;
        }

        if (number.Is(1))
        {
            return PluralCategory.One;
        }

        if (number.Is(2))
        {
            return PluralCategory.Two;
        }

        // Only whole numbers fall in these ranges. 103 is Few, 111 is Many, and 100, 102 and "2.5"
        // are Other.
        if (number.WholeEndsWithin(100, 3, 10))
        {
            return PluralCategory.Few;
        }

        return number.WholeEndsWithin(100, 11, 99) ? PluralCategory.Many : PluralCategory.Other;
    }

    /// <summary>
    /// A written fraction is tested first, so "1.0" is Many, not One.
    /// </summary>
    private static PluralCategory Czech(PluralOperands number) =>
        !number.HasNoFractionDigits ? PluralCategory.Many
        : number.Integer == 1 ? PluralCategory.One
        : number.Integer is 2 or 3 or 4 ? PluralCategory.Few
        : PluralCategory.Other;

    /// <summary>A number with a fraction that is not zero takes a category of its own,
    /// <see cref="PluralCategory.Many"/>.</summary>
    private static PluralCategory Lithuanian(PluralOperands number)
    {
        // The teens are held out of both endings. 21 is One and 22 is Few, while 11 and 12 fall
        // through.
        bool endsInTeens = number.WholeEndsWithin(100, 11, 19);

        if (number.WholeEndsWithin(10, 1, 1) && !endsInTeens)
        {
            return PluralCategory.One;
        }

        if (number.WholeEndsWithin(10, 2, 9) && !endsInTeens)
        {
            return PluralCategory.Few;
        }

        // Fraction keeps trailing zeros, so "1.50" is Many. A whole number such as "10.0" is
        // Other.
        return number.Fraction != 0 ? PluralCategory.Many : PluralCategory.Other;
    }

    private static PluralCategory Polish(PluralOperands number)
    {
        if (!number.HasNoFractionDigits)
        {
            return PluralCategory.Other;
        }

        // Only 1 itself is One. 21 is Many and 22 is Few.
        if (number.Integer == 1)
        {
            return PluralCategory.One;
        }

        long endsIn = number.Integer % 10;
        long inLastTwo = number.Integer % 100;

        // 22 to 24 and 102 are Few, while 12 to 14 and 112 are Many.
        return endsIn is >= 2 and <= 4 && inLastTwo is < 12 or > 14
            ? PluralCategory.Few
            : PluralCategory.Many;
    }

    private static PluralCategory Russian(PluralOperands number)
    {
        if (!number.HasNoFractionDigits)
        {
            return PluralCategory.Other;
        }

        long endsIn = number.Integer % 10;
        long inLastTwo = number.Integer % 100;

        // 1, 21 and 101 are One, while 11 and 111 are Many.
        if (endsIn == 1 && inLastTwo != 11)
        {
            return PluralCategory.One;
        }

        return endsIn is >= 2 and <= 4 && inLastTwo is < 12 or > 14
            ? PluralCategory.Few
            : PluralCategory.Many;
    }

    /// <summary>
    /// 0 is excluded, and so is "1000000.0", because it has a written digit.
    /// </summary>
    private static bool IsWholeMillions(PluralOperands number) =>
        number.Integer != 0 && number.Integer % 1000000 == 0 && number.HasNoFractionDigits;
}

/// <summary>The numeric operands CLDR's plural rules are phrased over: the absolute integer
/// part, the number of fraction digits, and the fraction as an integer twice over, with and
/// without its trailing zeros.<P/>
/// A number with more fraction digits than fit in 64 bits has no operands at all.</summary>
internal readonly record struct PluralOperands(long Integer, int FractionDigits, long Fraction, long FractionWithoutTrailingZeros)
{
    /// <summary>How many fraction digits a number can carry and still fit in a signed 64-bit
    /// integer. A number written with more is not read.</summary>
    private const int LongestFraction = 18;

    /// <summary>True when the fraction is zero, written or not, which is what CLDR's <c>t = 0</c> says.</summary>
    public bool IsWhole => FractionWithoutTrailingZeros == 0;

    /// <summary><c>v = 0</c>: no digits written after the point.</summary>
    public bool HasNoFractionDigits => FractionDigits == 0;

    /// <summary>True when the number is exactly <paramref name="number"/>: <c>1.0</c> is 1 as
    /// well, <c>1.5</c> is not.</summary>
    public bool Is(long number) => IsWhole && Integer == number;

    /// <summary>True when the number is a whole number whose remainder by
    /// <paramref name="modulus"/> lies from <paramref name="first"/> to <paramref name="last"/>,
    /// for CLDR's <c>n % modulus = first..last</c> conditions.</summary>
    public bool WholeEndsWithin(int modulus, int first, int last) =>
        IsWhole && Integer % modulus >= first && Integer % modulus <= last;

    /// <summary>The operands of an argument that is a number, or <c>null</c> for one that is
    /// not, which a plural then counts as <see cref="PluralCategory.Other"/>.</summary>
    public static PluralOperands? Of(object? argument) => argument switch
    {
        sbyte or byte or short or ushort or int or uint or long
            => Whole(Convert.ToInt64(argument, CultureInfo.InvariantCulture)),

        ulong whole => Whole(whole > long.MaxValue ? long.MaxValue : (long)whole),

        // Read from the invariant text of the value; an exponent form such as "1E-05",
        // Infinity and NaN are not plain digits and give null.
        float or double or decimal
            => Written(Convert.ToString(argument, CultureInfo.InvariantCulture) ?? ""),

        _ => null,
    };

    /// <summary>The operands of the first of <paramref name="arguments"/> that is a number,
    /// or <c>null</c> when none of them is, which a plural form counts as
    /// <see cref="PluralCategory.Other"/>.</summary>
    public static PluralOperands? FirstOf(object[] arguments)
    {
        // The first number decides, and text is skipped. For ("Ana", 3) the count is 3. An empty
        // array gives null.
        foreach (object argument in arguments)
        {
            if (Of(argument) is { } operands)
            {
                return operands;
            }
        }

        return null;
    }

    /// <summary>
    /// Math.Abs throws on long.MinValue, which has no positive counterpart, so that value is
    /// clamped.
    /// </summary>
    private static PluralOperands Whole(long number) => new(number == long.MinValue ? long.MaxValue : Math.Abs(number), 0, 0, 0);

    /// <summary>A number written with an optional minus sign, digits before the point, and
    /// optionally a point and digits after it, or <c>null</c> when it is not.</summary>
    private static PluralOperands? Written(string number)
    {
        // The sign is dropped because every operand is absolute.
        string unsigned = number.TrimStart('-');
        // Invariant text always uses '.'. A decimal keeps its written scale: 1.50m reads as
        // integer 1, 2 digits, fraction 50 and 5 without zeros. A double 1.0 prints as "1".
        int point = unsigned.IndexOf('.');

        string beforePoint = point < 0 ? unsigned : unsigned[..point];
        string afterPoint = point < 0 ? "" : unsigned[(point + 1)..];

        // 18 digits always fit in a long, and 19 may not. An integer part past long's range fails
        // the parse and also gives null.
        if (afterPoint.Length > LongestFraction || !Digits(beforePoint, out long integer))
        {
            return null;
        }

        // Trimming "00" leaves "", which reads as 0. NumberStyles.None rejects signs, spaces and
        // exponents, so "1E-05" fails here.
        if (!Digits(afterPoint, out long fraction) || !Digits(afterPoint.TrimEnd('0'), out long fractionWithoutTrailingZeros))
        {
            return null;
        }

        return new PluralOperands(integer, afterPoint.Length, fraction, fractionWithoutTrailingZeros);
    }

    /// <summary>True when <paramref name="text"/> is all digits, or empty, which for a fraction
    /// is no fraction and for the integer part is what a leading point means.</summary>
    private static bool Digits(string text, out long value)
    {
        value = 0;
        // An empty part reads as 0, so ".5" has integer 0.
        return text.Length == 0 || long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
