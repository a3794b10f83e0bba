using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace NewAssistant;

internal sealed class AccountDialog : Form
{
    private readonly StarAccount account;
    private readonly RememberedAccount remembered;
    private readonly TextBox username, password;
    private readonly CheckBox remember;
    private readonly Label notice;
    private readonly FlowLayoutPanel actions;
    private RememberedCredentials? automaticCredentials;
    private bool busy, updatingRememberState;
    internal AccountDialog(StarAccount account, bool attemptRememberedLogin)
    {
        remembered = RememberedAccount.ForCurrentUser();
        username = new TextBox { Width = 320, MaxLength = 32 };
        password = new TextBox { Width = 320, MaxLength = 128, UseSystemPasswordChar = true };
        remember = new CheckBox { Text = "记忆账号和密码，下次自动登录", AutoSize = true };
        notice = new Label { AutoSize = true, MaximumSize = new Size(400, 0) };
        actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        this.account = account;
        Text = "星枢助手 · 登录与注册";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 10);
        ClientSize = new Size(505, 350);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 18, 24, 14), AutoScroll = true };
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "星枢账号", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "注册后可进入助手，在账号与授权页兑换 CDK。", AutoSize = true });
        layout.Controls.Add(new Label { Text = "用户名（3–32 位，可用英文字母、数字、点、下划线或连字符）", AutoSize = true });
        layout.Controls.Add(username);
        layout.Controls.Add(new Label { Text = "密码（10–128 位）", AutoSize = true });
        layout.Controls.Add(password);
        layout.Controls.Add(remember);
        layout.Controls.Add(actions);
        layout.Controls.Add(notice);
        AcceptButton = AddButton("登录", () => SignInAsync(username.Text.Trim(), password.Text));
        AddButton("注册并登入", RegisterAsync);
        FormClosing += (_, args) => { if (busy && DialogResult != DialogResult.OK) args.Cancel = true; };
        notice.Text = account.ExpiredUsername == null ? "请输入用户名和密码。" : "授权已到期，请重新登录后兑换 CDK。";
        username.Text = account.Status?.Username ?? account.ExpiredUsername ?? "";
        LoadRememberedAccount(attemptRememberedLogin);
        remember.CheckedChanged += (_, _) => ForgetIfUnchecked();
        Shown += async (_, _) =>
        {
            RememberedCredentials? saved = automaticCredentials;
            automaticCredentials = null;
            if (saved != null && !account.SignedIn) await PerformAsync(() => SignInAsync(saved.Username, saved.Password, automatic: true));
        };
    }
    private Button AddButton(string title, Func<Task> click)
    {
        var button = new Button { Text = title, AutoSize = true, Height = 33 };
        actions.Controls.Add(button);
        button.Click += async (_, _) => await PerformAsync(click);
        return button;
    }
    private async Task PerformAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true; SetInputsEnabled(false);
        try { await action(); }
        catch (CloudRequestException error) { notice.Text = error.Message; }
        catch (PilotLeaseException error) { notice.Text = error.Message; }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException) { notice.Text = "无法连接星枢账号服务，请稍后重试。"; }
        finally { if (!IsDisposed) { password.Clear(); SetInputsEnabled(true); } busy = false; }
    }
    private void SetInputsEnabled(bool enabled) => (username.Enabled, password.Enabled, remember.Enabled, actions.Enabled) = (enabled, enabled, enabled, enabled);
    private void LoadRememberedAccount(bool attemptLogin)
    {
        try
        {
            RememberedCredentials? saved = remembered.Read();
            if (saved == null) return;
            if (username.Text.Length == 0) username.Text = saved.Username;
            remember.Checked = true;
            if (attemptLogin) automaticCredentials = saved;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { notice.Text = "已保存的登录信息无法读取，请手动登录。"; }
    }
    private void ForgetIfUnchecked()
    {
        if (remember.Checked || updatingRememberState) return;
        try { remembered.Remove(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            updatingRememberState = true;
            remember.Checked = true;
            updatingRememberState = false;
            notice.Text = "无法清除已保存的登录信息，请检查当前 Windows 用户的文件权限。";
        }
    }
    private async Task RegisterAsync()
    {
        string name = username.Text.Trim(), secret = password.Text;
        await account.RegisterAsync(name, secret);
        try { await SignInAsync(name, secret); }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException)
        { notice.Text = "注册成功，自动登录未完成，请用刚才设置的账号和密码登录。"; }
    }
    private async Task SignInAsync(string name, string secret, bool automatic = false)
    {
        if (automatic) notice.Text = "正在自动登录…";
        await account.SignInAsync(name, secret);
        if (automatic && account.Status?.Status == "expired")
        {
            try { await account.SignOutAsync(); }
            catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException) { }
            notice.Text = "授权已到期，请手动登录后兑换 CDK。";
            return;
        }
        if (!account.SignedIn) return;
        if (!automatic) try
        {
            if (remember.Checked) remembered.Write(account.Status!.Username, secret);
            else remembered.Remove();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        { MessageBox.Show(this, "无法更新此 Windows 用户保存的登录信息。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        DialogResult = DialogResult.OK;
    }
}
