namespace NewAssistant;

internal static class Program
{
    internal static string ConfigPath => Path.Combine(AppFiles.User, "config.json");

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var instance = InstallationInstance.Acquire(AppFiles.Root);
        AppFiles.UseInstance(instance);
        var config = AppFiles.Read(ConfigPath, new AssistantConfig());
        config.Normalize();
        using var account = new StarAccount();
        using (var dialog = new AccountDialog(account, true))
            if (dialog.ShowDialog() != DialogResult.OK) return 0;
        Application.Run(new MainWindow(new SessionRuntime(config, account), config, account));
        return 0;
    }
}
