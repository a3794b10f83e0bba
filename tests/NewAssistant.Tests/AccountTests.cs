namespace NewAssistant.Tests;

[Collection("desktop")]
public class AccountTests
{
    [Fact]
    public void SignInWithoutTheServiceEndsSignedOutWithNoGrant()
    {
        using var account = new StarAccount();
        string notice = "";
        WinFormsHost.Run(() => new AccountDialog(account, false), async form =>
        {
            WinFormsHost.Find<TextBox>(form, box => box.MaxLength == 32).Text = "tester01";
            WinFormsHost.Find<TextBox>(form, box => box.UseSystemPasswordChar).Text = "password1234";
            var label = WinFormsHost.Find<Label>(form, l => l.Text == "请输入用户名和密码。");
            WinFormsHost.Find<Button>(form, b => b.Text == "登录").PerformClick();
            await WinFormsHost.Until(() => label.Text != "请输入用户名和密码。" && label.Text != "正在自动登录…");
            notice = label.Text;
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
        Assert.Equal("无法连接星枢账号服务，请稍后重试。", notice);
        Assert.False(account.SignedIn);
        Assert.False(account.HasGrant);
        // The runtime the program opens refuses a start without the grant.
        using var runtime = new SessionRuntime(new AssistantConfig(), account);
        runtime.StartModule(ModuleId.Chat);
        Assert.True(SpinWait.SpinUntil(() => runtime.Status.StartsWith("星枢账号未获得有效授权"), 5000), runtime.Status);
    }

    [Fact]
    public void RememberedAccountIsReadBackAndForgottenWhenUnticked()
    {
        var remembered = RememberedAccount.ForCurrentUser();
        var kept = File.Exists(remembered.Path) ? File.ReadAllBytes(remembered.Path) : null;
        try
        {
            remembered.Write("tester02", "password5678");
            using var account = new StarAccount();
            WinFormsHost.Run(() => new AccountDialog(account, false), form =>
            {
                Assert.Equal("tester02", WinFormsHost.Find<TextBox>(form, box => box.MaxLength == 32).Text);
                var remember = WinFormsHost.Find<CheckBox>(form);
                Assert.True(remember.Checked);
                remember.Checked = false;
                return Task.CompletedTask;
            });
            Assert.Null(remembered.Read());
            Assert.False(File.Exists(remembered.Path));
        }
        finally { remembered.Remove(); if (kept is not null) File.WriteAllBytes(remembered.Path, kept); }
    }
}
