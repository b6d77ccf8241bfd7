namespace FenveTra.Desktop;

/// <summary>
/// State of the sign-in form's show/hide password button: masking, Segoe MDL2 Assets glyph and the
/// accessible name (also the tooltip), which always describe the action the button performs next.
/// </summary>
public sealed class PasswordVisibilityState
{
    /// <summary>Segoe MDL2 Assets "View" (an eye): shown while the password is masked.</summary>
    private const string ShowGlyph = "\uE890";
    /// <summary>Segoe MDL2 Assets "Hide" (a crossed-out eye): shown while the password is visible.</summary>
    private const string HideGlyph = "\uED1A";

    public bool IsPasswordMasked { get; private set; } = true;

    public string IconGlyph => IsPasswordMasked ? ShowGlyph : HideGlyph;

    public string AccessibleName => IsPasswordMasked ? "Afficher le mot de passe" : "Masquer le mot de passe";

    public void Toggle() => IsPasswordMasked = !IsPasswordMasked;

    /// <summary>Back to masked, as at start.</summary>
    public void Reset() => IsPasswordMasked = true;
}
