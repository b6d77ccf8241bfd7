/*
 * Builds the SuperAdmin license page: it fetches the license status, shows a status card and three
 * metric cards, then an editor whose save button passes the edited fields to SaveAsync. Other
 * users get a notice and no API request is made. Everything is added to one page stack, which is
 * handed to CommitPage at the end.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;
public sealed partial class DashboardForm : Form
{
    private async Task LoadLicenseSettingsAsync()
    {
        // A missing user also fails this check, because a null role never equals SuperAdmin.
        if (_api.User?.Role != UserRole.SuperAdmin) { ShowNotReady("La gestion de licence est réservée au SuperAdmin."); return; }
        // A null response throws instead of drawing a page with no data.
        var status = await _api.GetAsync<LicenseStatusDto>("api/admin/license")
            ?? throw new InvalidOperationException("L’API n’a pas retourné l’état de la licence.");
        var license = status.License;
        var page = CreatePageStack();
        page.Controls.Add(WhiteCard(
            status.IsExpired ? "Licence expirée · accès suspendu" : "Licence active",
            status.IsExpired
                ? "Les connexions et routes métier sont bloquées. Enregistrez une nouvelle date future pour restaurer l’accès."
                : "Les quotas s’appliquent côté serveur. Un plafond ne peut pas être abaissé sous l’utilisation déjà enregistrée."));

        var metricsHost = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 124, WrapContents = true, AutoSize = false, BackColor = Paper, Margin = new Padding(0, 8, 0, 18) };
        // The card shows the expiry in local time, while the editor below edits the UTC calendar
        // day.
        metricsHost.Controls.Add(MetricCard("Plan", license.Plan, $"Expire le {license.ExpiresAt.ToLocalTime():d}", Color.FromArgb(225, 243, 232)));
        metricsHost.Controls.Add(MetricCard("Utilisateurs", $"{status.UsersInUse} / {license.MaxUsers}", "Comptes du tenant", Color.FromArgb(231, 239, 252)));
        // Total active devices are shown, but only the busiest account's count is set against
        // MaxDevices, because that limit applies per account.
        metricsHost.Controls.Add(MetricCard("Appareils", status.ActiveDevices.ToString("N0"), $"Pic par compte : {status.PeakDevicesPerUser} / {license.MaxDevices}", Color.FromArgb(250, 241, 222)));
        page.Controls.Add(metricsHost);

        // The width never drops below 700: a 600-pixel host gives 700, and a 1000-pixel host gives
        // 972.
        var editor = new Panel { Dock = DockStyle.Top, Width = Math.Max(700, _pageHost.ClientSize.Width - 28), Height = 350, BackColor = Color.White, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 14) };
        var title = new Label { Text = "Modifier les paramètres", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Ink };
        var note = new Label { Text = "La licence contrôle les accès et quotas ; les paiements se gèrent depuis Facturation.", Dock = DockStyle.Top, Height = 35, Font = new Font("Segoe UI", 9f), ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = Color.White, Padding = new Padding(0, 8, 0, 8) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 255));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var index = 0; index < 4; index++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var plan = new TextBox { Dock = DockStyle.Fill, MaxLength = 40, Text = license.Plan };
        // NumericUpDown throws if Value is outside Minimum and Maximum, so the stored limit is
        // clamped first. A stored 20,000 shows as 10,000, and saving would send that value.
        var maxUsers = new NumericUpDown { Dock = DockStyle.Left, Width = 180, Minimum = 1, Maximum = 10_000, Value = Math.Clamp(license.MaxUsers, 1, 10_000) };
        var maxDevices = new NumericUpDown { Dock = DockStyle.Left, Width = 180, Minimum = 1, Maximum = 1_000, Value = Math.Clamp(license.MaxDevices, 1, 1_000) };
        // Taking the UTC date means an expiry at 23:30 UTC stays on that day even where local time
        // has already passed midnight.
        var expiry = new DateTimePicker { Dock = DockStyle.Left, Width = 220, Format = DateTimePickerFormat.Custom, CustomFormat = "dd MMMM yyyy", Value = license.ExpiresAt.UtcDateTime.Date };
        grid.Controls.Add(FieldLabel("Nom du plan"), 0, 0); grid.Controls.Add(plan, 1, 0);
        grid.Controls.Add(FieldLabel("Maximum de comptes"), 0, 1); grid.Controls.Add(maxUsers, 1, 1);
        grid.Controls.Add(FieldLabel("Appareils maximum par compte"), 0, 2); grid.Controls.Add(maxDevices, 1, 2);
        grid.Controls.Add(FieldLabel("Date d’expiration (heure UTC : fin de journée)"), 0, 3); grid.Controls.Add(expiry, 1, 3);
        var save = MakeActionButton("Enregistrer et appliquer"); save.Width = 220;
        // The controls are passed rather than their values, so SaveAsync reads what is in them
        // when the button is clicked.
        save.Click += async (_, _) => await SaveAsync(plan, expiry, maxUsers, maxDevices, save);
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.White };
        save.Dock = DockStyle.Left; actions.Controls.Add(save);
        // WinForms docks the last-added control first, so the title sits on top, the note below
        // it, the actions at the bottom, and the grid fills the rest.
        editor.Controls.Add(grid); editor.Controls.Add(actions); editor.Controls.Add(note); editor.Controls.Add(title);
        page.Controls.Add(editor);
        CommitPage(page);
    }
}
