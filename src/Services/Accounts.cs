/*
 * Defines stored account data, its JSON-facing summary and health views, and an importer for
 * password-manager CSV exports. AccountCsv.Read checks the input size and reads a header row. It
 * maps column aliases to username, password, website and an optional type field, then turns each
 * record into a Row saying whether it can be imported and whether it looks like a Roblox login.
 * Every validation failure throws InvalidOperationException, so a caller gets either the full row
 * list or nothing.
 */
using System.IO;
using Microsoft.VisualBasic.FileIO;
using System.Text.Json.Serialization;

namespace Phoenix.Frontend.Services
{
    /// <summary>
    /// ToString is overridden to show only Id, so printing an account does not print RobloSecurity,
    /// LoginPassword or the other properties a record's default ToString would list.
    /// </summary>
    public sealed record Account
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public long UserId { get; init; }
        public string Username { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string RobloSecurity { get; init; } = "";
        public string LoginUsername { get; init; } = "";
        public string LoginPassword { get; init; } = "";
        public DateTime AddedUtc { get; init; } = DateTime.UtcNow;
        public DateTime? LastLaunchedUtc { get; init; }

        public override string ToString() => $"Account {Id}";
    }

    /// <summary>
    /// Exposes HasSession and HasSavedLogin flags to JSON in place of the cookie and password
    /// values themselves.
    /// </summary>
    public sealed record AccountSummary(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("userId")] long UserId,
        [property: JsonPropertyName("username")] string Username,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("lastLaunchedUtc")] DateTime? LastLaunchedUtc,
        [property: JsonPropertyName("hasSession")] bool HasSession,
        [property: JsonPropertyName("hasSavedLogin")] bool HasSavedLogin);

    public sealed record AccountHealth(
        [property: JsonPropertyName("session")] string Session,
        [property: JsonPropertyName("presence")] string Presence,
        [property: JsonPropertyName("checkedUtc")] DateTime CheckedUtc,
        [property: JsonPropertyName("detail")] string Detail = "");

    public static class AccountCsv
    {
        public sealed class Row
        {
            public int Number { get; init; }
            public string Username { get; init; } = "";
            [JsonIgnore]
            public string Password { get; init; } = "";
            public string Website { get; init; } = "";
            public string Reason { get; init; } = "";
            public bool CanImport { get; init; }
            public bool Selected { get; init; }
        }

        public static IReadOnlyList<Row> Read(string csv)
        {
            // The limit counts UTF-8 bytes (8 × 1024 × 1024 = 8,388,608) before any parsing
            // starts.
            if (System.Text.Encoding.UTF8.GetByteCount(csv) > 8 * 1024 * 1024)
                throw new InvalidOperationException("CSV imports are limited to 8 MB.");
            // A leading byte-order mark is stripped so the first header still normalizes to a
            // known alias. TrimWhiteSpace is off so passwords keep their spaces, and usernames are
            // trimmed separately.
            using var parser = new TextFieldParser(new StringReader(csv.TrimStart('\uFEFF')))
            {
                TextFieldType = FieldType.Delimited,
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false,
            };
            parser.SetDelimiters(",");
            try
            {
                string[] headers = parser.ReadFields()?.Select(Normalize).ToArray() ?? throw new InvalidOperationException("The CSV has no header.");
                // Returns the index of the single header matching one of the aliases, or -1 if
                // none matches. For example, "username" and "login" both present is rejected as
                // ambiguous.
                int Find(string[] aliases)
                {
                    var matches = headers.Select((name, index) => (name, index)).Where(x => aliases.Contains(x.name)).ToArray();
                    if (matches.Length > 1) throw new InvalidOperationException("Multiple CSV columns match one login field.");
                    return matches.Length == 0 ? -1 : matches[0].index;
                }

                // Duplicate normalized headers are rejected, so "Login_Username" and "login
                // username" together fail, since both become "loginusername".
                if (headers.Length > 64 || headers.Distinct().Count() != headers.Length)
                    throw new InvalidOperationException("CSV headers must be unique, with no more than 64 columns.");
                int username = Find(new[] { "username", "loginusername", "user", "login" });
                int password = Find(new[] { "password", "loginpassword" });
                int website = Find(new[] { "url", "website", "loginuri", "loginurl" });
                int type = Find(new[] { "type" });
                if (username < 0 || password < 0 || website < 0)
                    throw new InvalidOperationException("Expected url/website, username and password columns, or Bitwarden login_uri, login_username and login_password.");
                var rows = new List<Row>();
                while (!parser.EndOfData)
                {
                    string[]? fields = parser.ReadFields();
                    if (fields is null) continue;
                    // The header counts as record 1, so the first data row is numbered 2.
                    int number = rows.Count + 2;
                    if (rows.Count >= 5000)
                        throw new InvalidOperationException("CSV imports are limited to 5,000 rows.");
                    if (fields.Length != headers.Length || fields.Any(f => f.Length > 16 * 1024))
                        throw new InvalidOperationException($"CSV record {number} has invalid fields. Nothing was imported.");
                    string user = fields[username].Trim(), pass = fields[password];
                    // One website cell may hold several sites separated by commas or line breaks,
                    // and each one is checked on its own.
                    string[] sites = fields[website].Split(new[] { ',', '\r', '\n' }).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    bool roblox = sites.Any(IsRoblox);
                    // A row is valid when the trimmed username has 1–256 characters, the untrimmed
                    // password has 1–4096, and any type column reads "login".
                    var valid = user.Length is > 0 and <= 256 && pass.Length is > 0 and <= 4096 && (type < 0 || fields[type].Trim().Equals("login", StringComparison.OrdinalIgnoreCase));
                    string reason = !valid ? "Missing/invalid login fields, or not a login item" : roblox ? "Roblox login" : "Select only if this is a Roblox login";
                    var normalized = sites.Select(s => { if (!Uri.TryCreate(s.Contains("://") ? s : "https://" + s, UriKind.Absolute, out var uri)) return "Unrecognized website"; return uri.Host; }).Distinct();
                    rows.Add(new Row
                    {
                        Number = number,
                        Username = user.Length <= 256 ? user : "[too long]",
                        Password = valid ? pass : "",
                        Website = string.Join(", ", normalized).Truncate(256),
                        Reason = reason,
                        CanImport = valid,
                        Selected = valid && roblox,
                    });
                }
                // A header with no records fails here rather than returning an empty list.
                if (rows.Count == 0) throw new InvalidOperationException("The CSV has no login rows.");
                return rows;
            }
            catch (MalformedLineException)
            {
                // Quoting errors are turned into the same exception type as every other import
                // failure.
                throw new InvalidOperationException("Malformed CSV quoting. Nothing was imported.");
            }
        }

        /// <summary>
        /// For example, " Login_URI " becomes "loginuri".
        /// </summary>
        private static string Normalize(string value) => value.Trim().ToLowerInvariant().Replace("_", "").Replace(" ", "");
        private static bool IsRoblox(string site)
        {
            if (!Uri.TryCreate(site.Contains("://") ? site : "https://" + site, UriKind.Absolute, out var uri)) return false;
            return uri.Scheme == "https" && (uri.Host == "roblox.com" || uri.Host.EndsWith(".roblox.com", StringComparison.OrdinalIgnoreCase)) || uri.Scheme == "androidapp" && uri.Host == "com.roblox.client";
        }
        private static string Truncate(this string value, int length) => value.Length <= length ? value : value[..length];
    }
}
