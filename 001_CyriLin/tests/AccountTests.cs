using System.Net;
using System.Net.Http;
using Avalonia.Headless.XUnit;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;
using CyriLin.Views;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace CyriLin.Tests;

/// <summary>The account jobs through MainViewModel and AuthApi against the account stand-in.</summary>
[Collection("accounts")]
public sealed class AccountTests(AccountFixture api)
{
    /// <summary>
    /// Used to call the fixture's bot and admin endpoints directly, outside AuthApi.
    /// </summary>
    private static readonly HttpClient Http = new();

    private async Task<MainViewModel> SignedInByEmailAsync(string email)
    {
        var vm = new MainViewModel { EmailInput = email };
        // Runs the request, then returns the code the fixture received for that address.
        vm.EmailCodeInput = await api.CodeAfter(email, () => vm.RequestEmailCodeCommand.ExecuteAsync(null));
        Assert.True(vm.EmailCodeSent);
        await vm.VerifyEmailCodeCommand.ExecuteAsync(null);
        Assert.True(vm.EmailError is null, vm.EmailError);
        return vm;
    }

    [AvaloniaFact]
    public async Task EmailSignInRefusesAWrongCodeThenSignsIn()
    {
        api.Use();
        var vm = new MainViewModel { EmailInput = "not-an-address" };
        await vm.RequestEmailCodeCommand.ExecuteAsync(null);
        Assert.Equal("Проверьте адрес почты", vm.EmailError);

        vm.EmailInput = "anna@example.com";
        var code = await api.CodeAfter("anna@example.com", () => vm.RequestEmailCodeCommand.ExecuteAsync(null));
        // Picks a code that is sure to differ from the real one.
        vm.EmailCodeInput = code == "000000" ? "000001" : "000000";
        await vm.VerifyEmailCodeCommand.ExecuteAsync(null);
        Assert.Equal("Неверный код", vm.EmailError);

        vm.EmailCodeInput = code;
        await vm.VerifyEmailCodeCommand.ExecuteAsync(null);
        Assert.Equal(AuthStage.LoggedIn, vm.AuthStage);
        Assert.Equal("@anna", vm.AccountTitle);
        Assert.True(vm.HasProtusKey);
        // The endpoints are sorted so the check does not depend on the order the server lists them
        // in.
        Assert.Equal(["nl.example:443", "fi.example:443"], vm.Servers.Select(row => row.Node.Endpoint).Order().Reverse());
    }

    [AvaloniaFact]
    public async Task ExpiredCodeAsksForANewOne()
    {
        api.Use();
        var vm = new MainViewModel { EmailInput = "late@example.com" };
        vm.EmailCodeInput = await api.CodeAfter("late@example.com", () => vm.RequestEmailCodeCommand.ExecuteAsync(null));
        // The stand-in runs with codes that live eight seconds.
        await Task.Delay(8500);
        await vm.VerifyEmailCodeCommand.ExecuteAsync(null);
        Assert.Equal("Код истёк — запросите новый", vm.EmailError);
        // An expired code sends the user back to requesting a new one.
        Assert.False(vm.EmailCodeSent);
    }

    [AvaloniaFact]
    public async Task TelegramSignInWaitsForTheBot()
    {
        api.Use();
        var token = AuthApi.NewLoginToken();
        var poll = AuthApi.PollLoginAsync(token, CancellationToken.None);
        // Until the bot link is opened, the poll must still be waiting.
        await Task.Delay(500);
        Assert.False(poll.IsCompleted);
        (await Http.GetAsync(AuthApi.DeepLink(token).Replace("/bot/?", "/bot/anna?"))).EnsureSuccessStatusCode();

        var vm = new MainViewModel();
        vm.HandleAuthResult(await poll);
        Assert.Equal(AuthStage.LoggedIn, vm.AuthStage);
        Assert.Equal("anna", vm.TelegramUsername);

        var newcomer = AuthApi.NewLoginToken();
        (await Http.GetAsync(AuthApi.DeepLink(newcomer).Replace("/bot/?", "/bot/newcomer?"))).EnsureSuccessStatusCode();
        // This account has no subscription, so the refresh after sign-in answers 402.
        Assert.IsType<AuthResult.NoSubscription>(await AuthApi.PollLoginAsync(newcomer, CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task RefreshFillsTheProfileAndTheNetworkNodes()
    {
        api.Use();
        await SignedInByEmailAsync("anna@example.com");
        // A restart restores the saved session, and the server still takes it.
        var vm = new MainViewModel();
        // The constructor restores the session saved by the sign-in above.
        Assert.Equal(AuthStage.LoggedIn, vm.AuthStage);
        await vm.RefreshSubscriptionInteractivelyCommand.ExecuteAsync(null);
        Assert.Equal("Статус обновлён", vm.Toast);
        Assert.Equal("● Активна", vm.SubscriptionStatusText);
        Assert.Equal("1.0 ГБ", vm.TrafficUsedText);
        Assert.Equal("без ограничений", vm.TrafficLimitText);
        Assert.Equal(["nl.example:443", "fi.example:443"], vm.Servers.Select(row => row.Node.Endpoint).Order().Reverse());
    }

    [AvaloniaFact]
    public async Task CorporateAccountDeniesReserveAndPersonalServers()
    {
        api.Use();
        var vm = await SignedInByEmailAsync("staff@company.example");
        Assert.Equal("ООО Пример", vm.AccountTitle);
        Assert.True(vm.ReserveDeniedByCompany);
        vm.ToggleReserveCommand.Execute(null);
        Assert.False(vm.IsReserveConfirmOpen);
        Assert.Equal(CorporateAccess.ReserveDeniedMessage, vm.Toast);
        vm.OpenPersonalServersCommand.Execute(null);
        Assert.Equal("Личные серверы недоступны в корпоративном доступе", vm.Toast);
        Assert.False(vm.IsPersonalServersPage);
    }

    [AvaloniaFact]
    public async Task WorkWindowWarnsThenStopsTheConnectionAndRefusesAConnect()
    {
        api.Use();
        // The server's window for this account closed long ago.
        var vm = await SignedInByEmailAsync("shift@company.example");
        var closed = vm.Corporate!;
        // Then the server can't be reached: the window below is the one the client knows.
        Environment.SetEnvironmentVariable("LANDETRO_API_URL", "http://127.0.0.1:9/");
        vm.Corporate = closed with { SessionUntil = DateTimeOffset.Now.AddMinutes(5) };
        await Harness.Until(() => vm.SessionWarning is not null);
        Assert.Equal("Соединение будет разорвано через 5 мин — заканчивается рабочее окно", vm.SessionWarning);
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);

        // A window already past ends the running connection.
        vm.Corporate = closed with { SessionUntil = DateTimeOffset.Now.AddSeconds(-1) };
        await Harness.Until(() => vm.ConnState == ConnState.Disconnected);
        Assert.Equal("Доступ на сегодня закончен — заканчивается рабочее окно", vm.SessionWarning);

        // With the server reachable again, the next connect learns that its window has closed.
        Environment.SetEnvironmentVariable("LANDETRO_API_URL", api.Url);
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnectionError is not null);
        Assert.Equal(vm.CorporateBlockText, vm.ConnectionError);
        Assert.StartsWith("Рабочее окно компании закрылось ", vm.ConnectionError);
        Assert.Equal(ConnState.Disconnected, vm.ConnState);
    }

    [AvaloniaFact]
    public async Task StoredPolicyNoticeGoesWhenTheServerAnswers()
    {
        api.Use();
        await SignedInByEmailAsync("staff@company.example");
        // A restart shows the stored copy of the company's rules until its refresh comes back.
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        var notice = window.GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Text?.StartsWith("Правила компании от сегодня") == true);
        Assert.True(notice.IsVisible);
        await Harness.Until(() => !((MainViewModel)window.DataContext).CorporateFromStorage);
        // Lets the binding update reach the notice before its visibility is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.False(notice.IsVisible);
    }

    [AvaloniaFact]
    public async Task RevokedSessionSignsTheClientOut()
    {
        api.Use();
        var vm = await SignedInByEmailAsync("anna@example.com");
        (await Http.PostAsync(api.Url + "admin/revoke?account=anna", null)).EnsureSuccessStatusCode();
        Assert.False(await vm.RefreshSubscriptionAsync());
        Assert.Equal(AuthStage.Idle, vm.AuthStage);
        Assert.Equal("Доступ отозван — учётной записи больше нет. Войдите заново", vm.SignOutNotice);
    }

    [AvaloniaFact]
    public async Task DeletedAccountEndsItsSessions()
    {
        api.Use();
        var newcomer = await SignedInByEmailAsync("nobody-yet@example.com");
        Assert.Equal(AuthStage.NoSubscription, newcomer.AuthStage);
        var vm = await SignedInByEmailAsync("leaving@example.com");
        // The token is read before deletion, because deleting signs the client out.
        var token = Session.Load()!.SessionToken!;
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.Equal(AuthStage.Idle, vm.AuthStage);
        Assert.IsType<AuthResult.SessionRevoked>(await AuthApi.RefreshAsync(token));
    }

    [AvaloniaFact]
    public async Task UpdateIsOfferedAndItsDownloadCheckedAgainstSha256()
    {
        api.Use();
        var vm = new MainViewModel();
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.True(vm.HasUpdate);
        Assert.Equal("Доступна версия 1.0.1 — нажмите, чтобы обновить", vm.UpdateStatus);

        var update = (await Updater.CheckAsync(force: true))!;
        var setup = await Updater.DownloadAsync(update, new Progress<double>(), CancellationToken.None);
        Assert.Equal("CyriLin-Setup.exe", Path.GetFileName(setup));
        // A download whose digest does not match must be rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Updater.DownloadAsync(update with { Sha256 = new string('0', 64) }, new Progress<double>(), CancellationToken.None));
    }

    [Fact]
    public async Task AuthApiReportsANetworkDownAndAMalformedReply()
    {
        // With nothing listening on port 9, every call fails as a network error.
        Harness.FreshProfile("http://127.0.0.1:9/");
        Assert.IsType<AuthResult.Failed>(await AuthApi.RefreshAsync("token"));
        Assert.Equal(RequestCodeResult.NetworkError, await AuthApi.RequestEmailCodeAsync("anna@example.com"));
        Assert.IsType<VerifyCodeResult.NetworkError>(await AuthApi.VerifyEmailCodeAsync("anna@example.com", "123456"));

        using var listener = new HttpListener();
        // Uses the port after the fixture's, taken to be free.
        var url = api.Url.Replace(new Uri(api.Url).Port.ToString(), (new Uri(api.Url).Port + 1).ToString());
        listener.Prefixes.Add(url);
        listener.Start();
        // Answers exactly one request, with status 200 and a body that is not JSON.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.OutputStream.Write("не JSON"u8);
            context.Response.Close();
        });
        Harness.FreshProfile(url);
        // Failed is compared by value, message included.
        Assert.Equal(new AuthResult.Failed("Сервер прислал непонятный ответ"), await AuthApi.RefreshAsync("token"));
    }
}
