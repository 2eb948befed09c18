/*
 * Parses a length typed in inches, optionally with a fraction, into decimal feet. Foot and inch
 * marks are turned into spaces, so they only separate tokens. A lone token that DoubleParser
 * accepts is taken as inches. Otherwise the tokens must be one whole number or fraction, or a
 * whole number followed by a fraction, and their inch sum is divided by 12. A leading minus
 * negates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class InchPartsToDoubleParser
{
    private static readonly char[] SplitChars = { '-', ' ' };

    private struct Part
    {
        public int numerator;
        public int denominator;

        /// <summary>
        /// A whole-number part is stored with denominator 0, which is what marks it as not a
        /// fraction.
        /// </summary>
        public bool IsFraction => denominator != 0;
    }

    public static bool TryParse(string inputValue, out double decimalFeetValue)
    {
        bool parsed = false;
        decimalFeetValue = 0d;
        string preparedValue = PrepareInputValueForParsing(inputValue);
        if (string.IsNullOrEmpty(preparedValue))
            return false;

        // The sign is read before splitting, since '-' is a separator and disappears from the
        // tokens.
        bool isNegative = preparedValue[0] == '-';
        string[] rawParts = preparedValue.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries);
        if (rawParts.Length == 1 && DoubleParser.TryParse(rawParts[0], out double inches))
        {
            parsed = true;
            decimalFeetValue = inches / 12d;
        }
        else if (TryParseParts(rawParts, out List<Part> parts) && CheckPartsAreValid(parts))
        {
            parsed = true;
            decimalFeetValue = CalculatePartsFeetValue(parts);
        }

        if (isNegative)
            decimalFeetValue = -decimalFeetValue;

        return parsed;
    }

    private static string PrepareInputValueForParsing(string inputValue)
    {
        // Unlike the feet-inch parser, marks carry no unit here: 6" and 6' both become the token 6
        // and count as inches.
        return inputValue.TrimStart().Replace("'", " ").Replace("\"", " ");
    }

    private static bool TryParseParts(string[] rawParts, out List<Part> parts)
    {
        parts = new List<Part>();
        foreach (string rawPart in rawParts)
        {
            if (!TryParseInchPart(rawPart, out Part? part) && !TryParseFractionPart(rawPart, out part))
                break;

            parts.Add(part.Value);
        }

        return parts.Count == rawParts.Length;
    }

    private static bool TryParseInchPart(string rawPart, out Part? part)
    {
        part = null;
        if (int.TryParse(rawPart, out int inches))
            part = new Part { numerator = inches, denominator = 0 };

        return part.HasValue;
    }

    private static bool TryParseFractionPart(string rawPart, out Part? part)
    {
        part = null;
        if (rawPart.Contains('/'))
        {
            string[] fractionParts = rawPart.Split('/');
            if (fractionParts.Length == 2
                && int.TryParse(fractionParts[0], out int numerator)
                && int.TryParse(fractionParts[1], out int denominator))
            {
                part = new Part { numerator = numerator, denominator = denominator };
            }
        }

        return part.HasValue;
    }

    private static bool CheckPartsAreValid(List<Part> parts)
    {
        if (parts.Count == 1)
            return true;

        // Two parts are accepted only as a whole number then a fraction, so 1/2 6 and 6 7 both
        // fail.
        if (parts.Count == 2 && !parts[0].IsFraction)
            return parts[1].IsFraction;

        return false;
    }

    private static double CalculatePartsFeetValue(List<Part> parts)
    {
        double inches = 0d;
        foreach (Part part in parts)
        {
            if (part.IsFraction)
                inches += (double)part.numerator / part.denominator;
            else
                inches += part.numerator;
        }

        // For 6 1/2 the sum is 6.5 inches, which is returned as 6.5 / 12 ≈ 0.5417 feet.
        return inches / 12d;
    }
}
