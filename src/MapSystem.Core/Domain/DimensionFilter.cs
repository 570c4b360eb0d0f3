using System.Globalization;

namespace MapSystem.Core.Domain;

/// <summary>
/// Translates time and elevation dimension values into SQL predicates over a quoted column.
/// Values are parsed and re-formatted before they are written into the expression.
/// </summary>
public static class DimensionFilter
{
    /// <summary>Temporal overlap via one ISO-8601 instant or one complete interval.</summary>
    public static string? Time(string column, string value)
    {
        if (string.IsNullOrWhiteSpace(column) || string.IsNullOrWhiteSpace(value))
            return null;

        var col = Quote(column);
        value = value.Trim();

        // Split on the first '/' only; an open end such as ".." or "*" drops that bound.
        if (value.Contains('/'))
        {
            var parts = value.Split('/', 2);
            var start = ParseInstant(parts[0]);
            var end = ParseInstant(parts[1]);
            var clauses = new List<string>();
            if (start is not null) clauses.Add($"{col} >= '{start}'");
            if (end is not null) clauses.Add($"{col} <= '{end}'");
            // Null when neither bound parses.
            return clauses.Count is 0 ? null : string.Join(" AND ", clauses);
        }

        var instant = ParseInstant(value);
        if (instant is null)
            return null;

        // A date selects all instants of that day. Explicit timestamps stay exact.
        return value.Length <= 10
            ? $"{col} >= '{instant}' AND {col} < '{ParseInstant(value, addDay: true)}'"
            : $"{col} = '{instant}'";
    }

    /// <summary>Vertical concurrence via one number or one closed numeric range.</summary>
    public static string? Elevation(string column, string value)
    {
        if (string.IsNullOrWhiteSpace(column) || string.IsNullOrWhiteSpace(value))
            return null;

        var col = Quote(column);
        value = value.Trim();
        // Same shape as Time: both bounds are inclusive and an unparseable side is left out.
        if (value.Contains('/'))
        {
            var parts = value.Split('/', 2);
            var clauses = new List<string>();
            var start = ParseNumber(parts[0]);
            var end = ParseNumber(parts[1]);
            if (start is not null) clauses.Add($"{col} >= {start}");
            if (end is not null) clauses.Add($"{col} <= {end}");
            return clauses.Count is 0 ? null : string.Join(" AND ", clauses);
        }

        var number = ParseNumber(value);
        // The literal is re-formatted from a parsed double, so only numeric text reaches the SQL.
        return number is null ? null : $"{col} = {number}";
    }

    private static string? ParseInstant(string s, bool addDay = false)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s is ".." or "*") return null;
        // Values with no offset are read as UTC; all are converted to UTC.
        if (!DateTimeOffset.TryParse(
                s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var value))
            return null;

        if (addDay) value = value.AddDays(1);
        // Seconds precision; fractional seconds are dropped, so an exact match compares at whole
        // seconds.
        return value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static string? ParseNumber(string s)
        => double.TryParse(s?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed.ToString("R", CultureInfo.InvariantCulture)
            : null;

    private static string Quote(string name)
        => $"\"{name.Replace("\"", "\"\"")}\"";
}
