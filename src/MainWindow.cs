/*
 * Shows a window that reads a CSV of saved logins into a checklist for review, then turns the
 * checked rows into accounts listed in a grid. The Import CSV button reads the chosen file and
 * passes its text to LoadCsv. LoadCsv stores the parsed rows in the rows field, whose positions
 * match the checklist items. The ItemCheck handler and ImportSelected look up rows by checklist
 * index, so LoadCsv has to fill both together. A file that AccountCsv rejects shows up as a
 * warning box with the exception's message.
 */
using Phoenix.Frontend.Services;

namespace Phoenix.Frontend
{
    internal sealed class MainWindow : Form
    {
        private readonly List<Account> accounts = new();
        private readonly CheckedListBox review = new() { Dock = DockStyle.Top, Height = 160, CheckOnClick = true };
        private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        /// <summary>
        /// Item i in review is always rows[i]. Both are replaced together in LoadCsv and cleared
        /// together in ImportSelected, so an index from the checklist never points past this list.
        /// </summary>
        private IReadOnlyList<AccountCsv.Row> rows = Array.Empty<AccountCsv.Row>();

        public MainWindow(bool preview)
        {
            Text = preview ? "Phoenix (Preview)" : "Phoenix";
            Width = 800;
            Height = 500;
            var importCsv = new Button { Text = "Import CSV...", AutoSize = true };
            importCsv.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Only InvalidOperationException is turned into a warning box. Any other exception
                // from reading or parsing the file is not caught here.
                try { LoadCsv(File.ReadAllText(dialog.FileName)); }
                catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            var importSelected = new Button { Text = "Import selected", AutoSize = true };
            importSelected.Click += (_, _) => ImportSelected();
            // A row that can't be imported stays unchecked.
            review.ItemCheck += (_, e) => { if (!rows[e.Index].CanImport) e.NewValue = CheckState.Unchecked; };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { importCsv, importSelected });
            // WinForms docks from the end of the collection. So buttons takes the top edge, review
            // stacks below it, and grid fills what is left. Reordering this array changes the
            // layout.
            Controls.AddRange(new Control[] { grid, review, buttons });
        }

        /// <summary>Lists the file's rows for review; nothing changes when the file is rejected.</summary>
        internal void LoadCsv(string csv)
        {
            rows = AccountCsv.Read(csv);
            review.Items.Clear();
            foreach (var row in rows)
                review.Items.Add($"{row.Number}: {row.Username} - {row.Website} ({row.Reason})", row.Selected);
        }

        internal void ImportSelected()
        {
            // The CSV username fills both the display Username and the LoginUsername. Only the
            // password is carried as a secret.
            foreach (int index in review.CheckedIndices)
                accounts.Add(new Account { Username = rows[index].Username, LoginUsername = rows[index].Username, LoginPassword = rows[index].Password });
            review.Items.Clear();
            rows = Array.Empty<AccountCsv.Row>();
            // A fresh list is bound on each import, so the grid shows every account imported so
            // far, not just this batch.
            grid.DataSource = Summaries().ToList();
        }

        /// <summary>
        /// Each summary carries flags for whether a session cookie or a saved password exists,
        /// never the values themselves.
        /// </summary>
        internal IEnumerable<AccountSummary> Summaries() => accounts.Select(a => new AccountSummary(
            a.Id, a.UserId, a.Username, a.DisplayName, a.LastLaunchedUtc, a.RobloSecurity.Length > 0, a.LoginPassword.Length > 0));
    }
}
