/*
 * Saves the license settings that an administrator edits on the dashboard. It checks the plan name
 * and the expiry date, then sends the change to the API. If the call succeeds, it reloads the
 * Licence page. If it fails, it logs the error, shows a message and re-enables the save button.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task SaveAsync(TextBox plan, DateTimePicker expiry, NumericUpDown maxUsers, NumericUpDown maxDevices, Button save)
    {
        if (string.IsNullOrWhiteSpace(plan.Text)) { MessageBox.Show(this, "Le nom du plan est obligatoire.", "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Today's UTC date is still accepted, because only earlier dates are rejected.
        if (expiry.Value.Date < DateTime.UtcNow.Date) { MessageBox.Show(this, "Choisissez une date future.", "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        save.Enabled = false;
        try
        {
            // Kind Unspecified lets the DateTimeOffset constructor accept a zero offset whatever
            // the local time zone is. Picking day D gives midnight of D+1 UTC minus one tick,
            // which is the last instant of D in UTC.
            var day = DateTime.SpecifyKind(expiry.Value.Date, DateTimeKind.Unspecified);
            await _api.PutJsonAsync<UpdateLicenseRequest, LicenseStatusDto>("api/admin/license",
                new UpdateLicenseRequest(plan.Text.Trim(), (int)maxUsers.Value, (int)maxDevices.Value, new DateTimeOffset(day.AddDays(1), TimeSpan.Zero).AddTicks(-1)));
            await NavigateAsync("Licence");
        }
        catch (Exception ex) { _logger.Error(ex, "Mise à jour de la licence impossible"); MessageBox.Show(this, "La licence n’a pas été modifiée. Vérifiez les quotas en cours et la date d’expiration.", "Enregistrement refusé", MessageBoxButtons.OK, MessageBoxIcon.Error); save.Enabled = true; }
    }
}
