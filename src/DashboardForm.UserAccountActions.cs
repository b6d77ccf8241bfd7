/*
 * Handles administrator actions on user accounts: deciding whether a custom agent belongs to a
 * user, sending an invitation link, and suspending or reactivating an account. Each action asks
 * for confirmation where needed, then disables its button while the API call runs. On success it
 * reloads the Utilisateurs page. On failure it logs the error, shows a message and re-enables the
 * button so the user can try again.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Only custom agents count. A user owns one by creating it or by having its id in
    /// AssignedAgentIds. A null list counts as empty, and ids are compared case-sensitively.
    /// </summary>
    private static bool IsUserCustomAgent(UserDto user, AgentDto agent) =>
        agent.IsCustom &&
        (agent.CreatedByUserId == user.Id ||
         (user.AssignedAgentIds ?? Array.Empty<string>()).Contains(agent.Id, StringComparer.Ordinal));

    private async Task SendUserInvitationAsync(UserDto user, Button invitation)
    {
        // The No button is the default, so pressing Enter does not send the invitation.
        if (MessageBox.Show(this, $"Envoyer à {user.Email} un lien à usage unique valable 30 minutes ?\n\nÀ l’utilisation du lien, le mot de passe sera remplacé et les sessions actives révoquées.", "Confirmer l’invitation", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        invitation.Enabled = false;
        try
        {
            // A null response is turned into an exception, so it reaches the catch block and the
            // user sees its message.
            var result = await _api.PostAsync<PasswordRecoveryResponse>(
                $"api/admin/users/{user.Id:D}/invitation")
                ?? throw new InvalidOperationException("L’API n’a pas confirmé la mise en file de l’invitation.");
            MessageBox.Show(this, result.Message, "Invitation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await NavigateAsync("Utilisateurs");
        }
        catch (Exception error)
        {
            _logger.Error(error, "Invitation e-mail utilisateur impossible");
            // Shows the exception text itself, unlike the suspension action, which shows a fixed
            // message.
            MessageBox.Show(this, error.Message, "Invitation non envoyée", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            invitation.Enabled = true;
        }
    }
    private async Task SetUserSuspensionAsync(UserDto user, Button suspendButton)
    {
        // Confirmation is asked only before suspending. Reactivating a suspended account proceeds
        // straight away.
        if (!user.IsSuspended && MessageBox.Show(this, $"Suspendre {user.FirstName} {user.LastName} ? Les jetons actifs seront refusés immédiatement.", "Confirmer la suspension", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        suspendButton.Enabled = false;
        try
        {
            await _api.PatchJsonAsync<SetUserSuspensionRequest, UserDto>(
                $"api/admin/users/{user.Id}/suspension",
                new SetUserSuspensionRequest(!user.IsSuspended));
            await NavigateAsync("Utilisateurs");
        }
        catch (Exception error)
        {
            _logger.Error(error, "Modification du compte utilisateur impossible");
            MessageBox.Show(this, "Le compte n’a pas été modifié. Vérifiez votre rôle et assurez-vous qu’un autre administrateur reste actif.",
                "Action refusée", MessageBoxButtons.OK, MessageBoxIcon.Error);
            suspendButton.Enabled = true;
        }
    }
}
