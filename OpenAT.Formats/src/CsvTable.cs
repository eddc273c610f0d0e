using System;
using System.Collections.Generic;
using System.Globalization;

namespace OpenAT.Formats;

/// <summary>
/// The ';'-separated tables of an install (data/*.csv). Each row is kept both
/// split into cells (<see cref="Rows"/>) and as its raw text line
/// (<see cref="Lines"/>, same index), for columns that run to the end of the
/// line. Cells are not trimmed; the number helpers read like C's atoi/atof.
/// </summary>
public sealed class CsvTable
{
    public const char Separator = ';';

    public List<string[]> Rows { get; } = new();
    public List<string> Lines { get; } = new();

    /// <param name="skipHeader">the first line holds the column names and is no row</param>
    /// <param name="skipEmpty">blank lines give no row</param>
    public static CsvTable Parse(byte[] data, bool skipHeader, bool skipEmpty)
    {
        var t = new CsvTable();
        string text = TextEncoding.Decode(data);
        int i = 0;
        bool first = true;
        while (i < text.Length)
        {
            int start = i;
            while (i < text.Length && text[i] != '\r' && text[i] != '\n' && text[i] != '\x1A') i++;
            string line = text.Substring(start, i - start);
            if (i < text.Length && text[i] == '\x1A')
                i = text.Length;   // ^Z ends the file
            else if (i < text.Length && text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i += 2;
            else if (i < text.Length)
                i++;

            if (first && skipHeader)
            {
                first = false;
                continue;
            }
            first = false;
            if (skipEmpty && line.Trim().Length == 0)
                continue;
            t.Lines.Add(line);
            t.Rows.Add(line.Split(Separator));
        }
        return t;
    }

    /// <summary>The cell, or "" past the end of the row.</summary>
    public static string Cell(string[] row, int i)
        => row != null && i >= 0 && i < row.Length ? row[i] ?? "" : "";

    /// <summary>The raw rest of the line after <paramref name="column"/> separators
    /// ("" when the line has fewer).</summary>
    public static string RestOfLine(string line, int column)
    {
        if (line == null)
            return "";
        int p = 0;
        for (int n = 0; n < column; n++)
        {
            int s = line.IndexOf(Separator, p);
            if (s < 0)
                return "";
            p = s + 1;
        }
        return line.Substring(p);
    }

    /// <summary>The leading integer (after blanks, with an optional sign); 0 when there is none.</summary>
    public static int Atoi(string s)
    {
        if (s == null)
            return 0;
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '-' || s[i] == '+'))
            neg = s[i++] == '-';
        long v = 0;
        for (; i < s.Length && s[i] >= '0' && s[i] <= '9'; i++)
            v = Math.Min(v * 10 + (s[i] - '0'), 1L << 32);
        v = neg ? -v : v;
        return (int)Math.Clamp(v, int.MinValue, int.MaxValue);
    }

    /// <summary>The leading decimal number (sign, digits, '.', digits, exponent); 0 when there is none.</summary>
    public static double Atof(string s)
    {
        if (s == null)
            return 0;
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        int start = i;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        int digits = 0;
        for (; i < s.Length && char.IsAsciiDigit(s[i]); i++) digits++;
        if (i < s.Length && s[i] == '.')
            for (i++; i < s.Length && char.IsAsciiDigit(s[i]); i++) digits++;
        if (digits == 0)
            return 0;
        int end = i;
        if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
        {
            int j = i + 1;
            if (j < s.Length && (s[j] == '-' || s[j] == '+')) j++;
            if (j < s.Length && char.IsAsciiDigit(s[j]))
            {
                while (j < s.Length && char.IsAsciiDigit(s[j])) j++;
                end = j;
            }
        }
        return double.Parse(s.AsSpan(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
