namespace FenveTra.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var logger = new DesktopLogger();
        // Every UI handler is an async lambda, so an exception that escapes one arrives here
        // instead of ending the program.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, args) => OnUiThreadException(logger, args.Exception);
        Application.Run(new LoginForm(logger));
    }

    /// <summary>
    /// The open dashboard resets its page and shows the error there (it logs the exception
    /// itself); without one, or when that fails, a message box tells the user.
    /// </summary>
    private static void OnUiThreadException(DesktopLogger logger, Exception exception)
    {
        var dashboard = Application.OpenForms.OfType<DashboardForm>().FirstOrDefault(form => !form.IsDisposed);
        if (dashboard is null) logger.Error(exception, "Erreur inattendue de l’interface");
        try
        {
            if (dashboard is not null && dashboard.RecoverFromUnexpectedUiError(exception)) return;
            MessageBox.Show(dashboard, "Une erreur inattendue est survenue. Le détail est conservé dans le journal local.", "FenveTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception handlerError)
        {
            logger.Error(handlerError, "Traitement de l’erreur inattendue impossible");
        }
    }
}
