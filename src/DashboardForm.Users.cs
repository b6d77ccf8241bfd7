using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    // State of the "Utilisateurs" page, kept by LoadAdminUsersAsync so that the search box can
    // filter the cards it built.
    private List<AdminUserStatsDto> _adminUsers = [];
    private FlowLayoutPanel? _userPage;
    private TextBox? _userSearch;
    private Label? _userSearchStatus;

    private void ApplyUserFilter() => ApplyUserFilter(_adminUsers, _userSearch!, _userPage!, _userSearchStatus!);

    private void AddUserActions(UserDto user, Control control) => AddUserCard(_userPage!, user, control);

    /// <summary>Adds one auto-sized row: the caption in column 0 and the control in column 1.</summary>
    private static void AddDialogField(TableLayoutPanel layout, string caption, Control control, int row)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Ink, Margin = new Padding(3, 10, 3, 10) }, 0, row);
        control.Margin = new Padding(3, 6, 3, 6);
        layout.Controls.Add(control, 1, row);
    }
}

/// <summary>Matches an account against the search text of the administration pages.</summary>
public static class DesktopUserSearch
{
    /// <summary>
    /// Every word of the query must appear, ignoring case, in the name, e-mail, organisation,
    /// phone or role of the account. A blank query matches every account.
    /// </summary>
    public static bool Matches(UserDto user, string? query)
    {
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        var text = string.Join(" ", user.FirstName, user.LastName, user.DisplayName, user.Email, user.OrganizationName, user.PhoneNumber, user.Role.ToString());
        return words.All(word => text.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }
}
