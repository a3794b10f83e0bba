using System.Net.Http;

namespace NewAssistant;

/// <summary>
/// 账号与授权: the signed-in user with status and expiry, CDK redemption, sign-out, and the update
/// offer. A timer refreshes the lease before it ends and enforces the account expiry, so the grant
/// the runtime checks stays current or lapses as the service says.
/// </summary>
internal sealed class AccountPage : UserControl
{
    internal const int RefreshMs = 60_000;
    private readonly StarAccount account;
    private readonly Action signedOut;
    private readonly Label user = Ui.Label("", 700), state = Ui.Label("", 700), expiry = Ui.Label("", 700);
    private readonly Label notice = Ui.Label("", 900);
    private readonly TextBox code = Ui.Text("", 260);
    private readonly Button install;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = RefreshMs };
    private ReleaseInfo? offered;
    private bool busy;

    internal AccountPage(StarAccount account, Action signedOut)
    {
        this.account = account; this.signedOut = signedOut; Dock = DockStyle.Fill;
        install = Ui.Button("安装更新", () => _ = Run(Install));
        install.Enabled = false;
        var body = Ui.Stack(user, state, expiry,
            Ui.Row(Ui.Button("刷新授权", () => _ = Run(Refresh)), Ui.Button("退出登录", () => _ = Run(SignOut))),
            Ui.Row(Ui.Label("CDK"), code, Ui.Button("兑换 CDK", () => _ = Run(Redeem), true)),
            Ui.Row(Ui.Button("检查更新", () => _ = Run(CheckUpdate)), install, Ui.Label("当前版本 " + ReleaseUpdate.CurrentVersion.ToString(3))),
            notice);
        Controls.Add(Ui.Scroll(Sport.Section("账号与授权", body)));
        timer.Tick += (_, _) => { account.EnforceGrantExpiry(); if (account.SignedIn) _ = Run(Refresh, quiet: true); ShowStatus(); };
        timer.Start();
        ShowStatus();
    }

    internal string Notice => notice.Text;

    internal void ShowStatus()
    {
        var status = account.Status;
        ControlText.Set(user, "账号：" + (status?.Username ?? account.ExpiredUsername ?? "未登录"));
        ControlText.Set(state, "授权：" + (account.HasGrant ? "有效" : status?.Status switch { "pending" => "待兑换 CDK", "expired" => "已到期", "revoked" => "已撤销", _ => "未获得" }));
        ControlText.Set(expiry, "到期：" + (status?.ExpiresAt is { } at ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—"));
    }

    private async Task Refresh() { await account.RefreshAsync(); if (!account.SignedIn) throw new InvalidOperationException("请先登录星枢账号。"); Say("授权已刷新"); }

    private async Task Redeem()
    {
        if (code.Text.Trim().Length == 0) throw new InvalidOperationException("请输入 CDK。");
        await account.RedeemAsync(code.Text.Trim());
        await account.RefreshAsync();
        code.Clear();
        Say("CDK 已兑换");
    }

    private async Task SignOut() { await account.SignOutAsync(); Say("已退出登录"); signedOut(); }

    private async Task CheckUpdate()
    {
        offered = await ReleaseUpdate.CheckAsync(account, CancellationToken.None);
        if (offered is not null && !InstallationInstance.CanOfferUpdate(AppFiles.Root, AppFiles.InstanceNumber))
        { offered = null; Say("有新版本，但同一目录中还有其他助手在运行，请关闭后再检查更新。"); return; }
        Say(offered is null ? "当前已是最新版本" : $"发现新版本 {offered.Version}，点击安装更新");
    }

    private async Task Install()
    {
        if (offered is null) return;
        Say(await ReleaseUpdate.InstallAsync(account, offered, AppFiles.Root, CancellationToken.None));
    }

    private void Say(string text) { if (!IsDisposed) { notice.Text = text; install.Enabled = offered is not null; ShowStatus(); } }

    /// <summary>Every action ends in a message here; none of them throws out of the page.</summary>
    private async Task Run(Func<Task> action, bool quiet = false)
    {
        if (busy) return;
        busy = true;
        try { await action(); }
        catch (CloudRequestException error) { if (!quiet) Say($"账号服务拒绝了请求（{(int)error.StatusCode}）。"); }
        catch (Exception error) when (error is CdkException or PilotLeaseException or InvalidOperationException or InvalidDataException)
        { if (!quiet) Say(error.Message); }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException)
        { if (!quiet) Say("无法连接星枢账号服务，请稍后重试。"); }
        finally { busy = false; ShowStatus(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
