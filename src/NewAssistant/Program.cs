namespace NewAssistant;

internal static class Program
{
    internal static string ConfigPath => Path.Combine(AppFiles.User, "config.json");

    /// <summary>
    /// The report options print an offline report as JSON and end: --inspect-data ROOT (the game
    /// root's data files), --inspect-client EXE (a client build) and --inspect-scripts PATH (a
    /// script file or folder). They read files only; the program itself starts behind sign-in.
    /// </summary>
    internal static bool TryReport(string[] args, TextWriter output)
    {
        if (args.Length != 2) return false;
        object? report = args[0] switch
        {
            "--inspect-data" => ClientInspector.InspectData(args[1]),
            "--inspect-client" => InspectClient(args[1]),
            "--inspect-scripts" => Directory.Exists(args[1]) ? ScriptCompatibility.InspectFolder(args[1]) : ScriptCompatibility.InspectFile(args[1]),
            _ => null
        };
        if (report is null) return false;
        output.WriteLine(System.Text.Json.JsonSerializer.Serialize(report, AppFiles.Json));
        return true;
    }

    /// <summary>A build the table does not list is reported 未适配, with the hash that was looked up.</summary>
    private static object InspectClient(string path)
    {
        try { return ClientInspector.Inspect(path); }
        catch (NotSupportedException ex)
        {
            var full = Path.GetFullPath(path);
            return new { path = full, sha256 = AssistantClientBuilds.HashFile(full), whitelisted = false, profile = "未适配", error = ex.Message, liveGameActionsVerified = false };
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try { if (TryReport(args, Console.Out)) return 0; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        { Console.Error.WriteLine(ex.Message); return 1; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        InstallationInstance instance;
        try { instance = InstallationInstance.Acquire(AppFiles.Root); }
        catch (IOException ex) { MessageBox.Show(ex.Message, "星枢助手", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
        using var held = instance;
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
