/*
 * Tests the CSV login import. It covers the window's load-then-import path, which rows are
 * preselected or importable across export layouts, how sites are matched, the message for each
 * kind of rejected file, the size and row limits, and keeping secrets out of JSON and ToString.
 * Every test builds its input inline. It then checks either AccountCsv.Read results or the
 * window's account summaries.
 */
using System.Text.Json;
using Phoenix.Frontend.Services;

namespace Phoenix.Frontend.Tests
{
    public class AccountsTests
    {
        /// <summary>
        /// Four data rows. The first two are game-site logins with usernames and are preselected.
        /// The example.com row can be imported but starts unchecked. The row with no username
        /// cannot be imported.
        /// </summary>
        private const string Chrome = "name,url,username,password\n"
            + "a,https://www.roblox.com/login,alice,pw1\n"
            + "b,https://roblox.com,bob,pw2\n"
            + "c,https://example.com,carol,pw3\n"
            + "d,https://roblox.com,,pw4\n";

        [Fact]
        public void WindowImportsTheCheckedGameLogins()
        {
            using var window = new MainWindow(false);
            window.LoadCsv(Chrome);
            window.ImportSelected();
            var accounts = window.Summaries().ToList();
            Assert.Equal(new[] { "alice", "bob" }, accounts.Select(a => a.Username));
            // Imported accounts are expected to have a saved password but no session cookie.
            Assert.All(accounts, a => Assert.True(a.HasSavedLogin && !a.HasSession));
        }

        [Fact]
        public void ChromeRowsAreSelectedOnlyForValidGameLogins()
        {
            var rows = AccountCsv.Read(Chrome);
            // Row numbers start at 2 because record 1 is the header line.
            Assert.Equal(new[] { 2, 3, 4, 5 }, rows.Select(r => r.Number));
            Assert.Equal(new[] { true, true, false, false }, rows.Select(r => r.Selected));
            Assert.Equal(new[] { true, true, true, false }, rows.Select(r => r.CanImport));
            // Website keeps only the URL's host, without scheme or path.
            Assert.Equal("www.roblox.com", rows[0].Website);
            // The row that cannot be imported is expected to report an empty password.
            Assert.Equal("", rows[3].Password);
        }

        [Fact]
        public void BitwardenFileWithBomKeepsOnlyLoginItems()
        {
            // The leading byte-order mark must not break header matching. A non-login item is
            // listed but cannot be imported.
            var rows = AccountCsv.Read("\uFEFFtype,name,login_uri,login_username,login_password\n"
                + "login,a,roblox.com,alice,pw\nnote,b,roblox.com,bob,pw\n");
            Assert.True(rows[0].Selected);
            Assert.False(rows[1].CanImport);
        }

        /// <summary>
        /// Subdomains, the app scheme, and a quoted list with one matching site are selected. A
        /// look-alike host and plain http are not.
        /// </summary>
        [Theory]
        [InlineData("https://web.roblox.com", true)]
        [InlineData("https://notroblox.com", false)]
        [InlineData("http://roblox.com", false)]
        [InlineData("androidapp://com.roblox.client", true)]
        [InlineData("\"https://example.com, https://roblox.com\"", true)]
        public void SitesMatchTheGameOnlyByHostAndScheme(string site, bool selected)
        {
            Assert.Equal(selected, AccountCsv.Read($"url,username,password\n{site},alice,pw\n")[0].Selected);
        }

        /// <summary>
        /// The cases cover empty input, a header with no rows, two headers the parser treats as one
        /// name, two columns for the same role, a missing site column, a short record and an
        /// unclosed quote.
        /// </summary>
        [Theory]
        [InlineData("", "no header")]
        [InlineData("url,username,password\n", "no login rows")]
        [InlineData("url,user name,user_name,password\n", "must be unique")]
        [InlineData("url,website,username,password\n", "Multiple CSV columns")]
        [InlineData("url,username\nroblox.com,alice\n", "Expected url/website")]
        [InlineData("url,username,password\nroblox.com,alice\n", "record 2 has invalid fields")]
        [InlineData("url,username,password\nroblox.com,\"alice,pw\n", "Malformed CSV quoting")]
        public void BadFilesAreRejectedWithTheirMessage(string csv, string message)
        {
            var error = Assert.Throws<InvalidOperationException>(() => AccountCsv.Read(csv));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void SizeAndRowLimitsRejectTheFile()
        {
            // One character over 8 MiB is rejected. Exactly 5000 data rows are accepted, and 5001
            // are rejected.
            Assert.Contains("8 MB", Assert.Throws<InvalidOperationException>(() => AccountCsv.Read(new string('a', 8 * 1024 * 1024 + 1))).Message);
            string row = "roblox.com,alice,pw\n";
            Assert.Equal(5000, AccountCsv.Read("url,username,password\n" + string.Concat(Enumerable.Repeat(row, 5000))).Count);
            Assert.Contains("5,000 rows", Assert.Throws<InvalidOperationException>(() => AccountCsv.Read("url,username,password\n" + string.Concat(Enumerable.Repeat(row, 5001)))).Message);
        }

        [Fact]
        public void SecretsStayOutOfJsonAndText()
        {
            var row = AccountCsv.Read("url,username,password\nroblox.com,alice,secret\n")[0];
            // The password read from the CSV must not appear in the row's JSON. Account.ToString
            // must expose only the Id.
            Assert.DoesNotContain("secret", JsonSerializer.Serialize(row));
            var account = new Account { LoginPassword = "secret", RobloSecurity = "cookie" };
            Assert.Equal($"Account {account.Id}", account.ToString());
        }
    }
}
