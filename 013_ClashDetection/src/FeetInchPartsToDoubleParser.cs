/*
 * Parses a length written in feet and inches, such as 5' 6 1/2", into decimal feet. A lone token
 * that DoubleParser accepts is taken as plain feet. Otherwise each space- or hyphen-separated
 * token becomes a Part: whole feet, whole inches, an unmarked number or an inch fraction. Unmarked
 * numbers are then assigned feet or inches by position, the parts must run feet, inches, fraction
 * with each kind at most once, and they are summed. A leading minus negates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class FeetInchPartsToDoubleParser
{
    private static readonly char[] SplitChars = { '-', ' ' };

    private enum PartType
    {
        Unknown = 0,
        Feet = 1,
        Inch = 2,
        Fraction = 3
    }

    private struct Part
    {
        public int numerator;
        public int denominator;
        public PartType type;
    }

    public static bool TryParse(string inputValue, out double decimalFeetValue)
    {
        decimalFeetValue = 0d;
        string preparedValue = PrepareInputValueForParsing(inputValue);
        if (string.IsNullOrEmpty(preparedValue))
            return false;

        bool parsed = false;
        // The sign is read before splitting because '-' is also a separator and is dropped from
        // the tokens, so -5' 6" parses as 5.5 and is negated to -5.5.
        bool isNegative = preparedValue[0] == '-';
        string[] rawParts = preparedValue.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries);
        if (rawParts.Length == 1 && DoubleParser.TryParse(rawParts[0], out decimalFeetValue))
        {
            parsed = true;
        }
        else if (TryParseParts(rawParts, out List<Part> parts))
        {
            GuessUnknownPartsTypes(parts);
            if (CheckPartsOrderValid(parts))
            {
                parsed = true;
                decimalFeetValue = CalculatePartsFeetValue(parts);
            }
        }

        if (isNegative)
            decimalFeetValue = -decimalFeetValue;

        return parsed;
    }

    private static string PrepareInputValueForParsing(string inputValue)
    {
        // A space after each foot and inch mark splits glued input: 5'6" becomes 5' 6" and then
        // the tokens 5' and 6".
        return inputValue.TrimStart().Replace("'", "' ").Replace("\"", "\" ");
    }

    private static bool TryParseParts(string[] rawParts, out List<Part> parts)
    {
        parts = new List<Part>();
        foreach (string rawPart in rawParts)
        {
            // Each token is tried as a whole number first and then as a fraction; the first token
            // that is neither stops the loop, and the count check reports failure.
            if (!TryParseIntPart(rawPart, out Part? part) && !TryParseFractionPart(rawPart, out part))
                break;

            parts.Add(part.Value);
        }

        return parts.Count == rawParts.Length;
    }

    private static bool TryParseIntPart(string rawPart, out Part? part)
    {
        part = null;
        PartType type = PartType.Unknown;
        // The foot mark wins when both marks appear. A token like 1/2" is typed Inch here but
        // fails int.TryParse, so TryParseFractionPart takes it.
        if (rawPart.Contains('\''))
            type = PartType.Feet;
        else if (rawPart.Contains('"'))
            type = PartType.Inch;

        rawPart = rawPart.Replace("'", string.Empty);
        rawPart = rawPart.Replace("\"", string.Empty);
        if (int.TryParse(rawPart, out int number))
            part = new Part { numerator = number, denominator = 0, type = type };

        return part.HasValue;
    }

    private static bool TryParseFractionPart(string rawPart, out Part? part)
    {
        part = null;
        if (rawPart.Contains('/'))
        {
            // Only the inch mark is stripped, so a fraction with a foot mark, such as 1/2', is
            // rejected.
            rawPart = rawPart.Replace("\"", string.Empty);
            string[] fractionParts = rawPart.Split('/');
            if (fractionParts.Length == 2
                && int.TryParse(fractionParts[0], out int numerator)
                && int.TryParse(fractionParts[1], out int denominator))
            {
                part = new Part { numerator = numerator, denominator = denominator, type = PartType.Fraction };
            }
        }

        return part.HasValue;
    }

    private static void GuessUnknownPartsTypes(List<Part> parts)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            Part part = parts[i];
            if (part.type != PartType.Unknown)
                continue;

            // An unmarked token can be feet only in first place, and only when it stands alone or
            // is followed by inches or another unmarked number. So 5 6 gives 5 feet 6 inches,
            // while 6 1/2 gives 6.5 inches.
            bool isFeet = i == 0
                          && (parts.Count == 1 || parts[1].type == PartType.Inch || parts[1].type == PartType.Unknown);
            part.type = isFeet ? PartType.Feet : PartType.Inch;
            parts[i] = part;
        }
    }

    private static bool CheckPartsOrderValid(List<Part> parts)
    {
        PartType lastType = PartType.Unknown;
        foreach (Part part in parts)
        {
            // The PartType values 1 to 3 must strictly increase, which rejects repeats and
            // reversed input such as 6" 5'.
            if (part.type <= lastType)
                return false;

            lastType = part.type;
        }

        return true;
    }

    private static double CalculatePartsFeetValue(List<Part> parts)
    {
        double feet = 0d;
        foreach (Part part in parts)
        {
            switch (part.type)
            {
                case PartType.Feet:
                    feet += part.numerator;
                    break;
                case PartType.Inch:
                    feet += part.numerator / 12d;
                    break;
                case PartType.Fraction:
                    // Fractions are always fractions of an inch: 5' 6 1/2" sums to 5 + 6/12 +
                    // 1/(2*12) ≈ 5.5417 feet.
                    feet += (double)part.numerator / (part.denominator * 12);
                    break;
            }
        }

        return feet;
    }
}
