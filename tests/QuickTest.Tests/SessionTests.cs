/*
 * The portal's jobs as the window joins them, against the portal stand-in: the login screen, the
 * technician in the header, the sync of the outbox when the window is shown, the embedded print
 * agent, and the logout through the technician's name; then the faults on the login screen. Data/
 * lies beside the test host; every test puts back the settings it found.
 */
using static Lorvimex.QuickTest.Tests.FormHarness;

namespace Lorvimex.QuickTest.Tests;

[Collection("Portal")]
public sealed class SessionTests : IDisposable
{
    private readonly PortalFixture _portal;
    private readonly (string? File, string? RunValue) _saved = SettingsSnapshot.Take();

    public SessionTests(PortalFixture portal) => _portal = portal;

    public void Dispose() => SettingsSnapshot.Restore(_saved);

    private QuickTestSettings Portable() => new(false, false, _portal.BaseUrl);

    [Fact]
    public void Login_SavesTheSessionAndTheWindowShowsTheTechnician()
    {
        QuickTestSettingsStore.Save(Portable());
        Run(() => new LoginForm(QuickTestSettingsStore.Load()), form =>
        {
            Get<TextBox>(form, "_username").Text = PortalFixture.Username;
            Get<TextBox>(form, "_password").Text = PortalFixture.Password;
            Click(form, "ENTRAR");
        }, closesItself: true);

        var settings = QuickTestSettingsStore.Load();
        Assert.True(settings.HasPersistentSession);
        Assert.Equal((PortalFixture.UserId, PortalFixture.FullName), (settings.TechnicianUserId, settings.TechnicianFullName));
        Run(() => new QuickTestForm(true), form => Assert.Equal("TÉCNICO DE PRÉVIA", Get<Label>(form, "_accountLabel").Text));
        Run(() => new QuickTestForm(false, forcedEquipmentType: "Desktop"), form => Assert.Equal("ANA TÉCNICA", Get<Label>(form, "_accountLabel").Text));
        QuickTestSettingsStore.Logout();
        Run(() => new QuickTestForm(false, forcedEquipmentType: "Desktop"), form => Assert.Equal("PORTÁTIL · SEM LOGIN", Get<Label>(form, "_accountLabel").Text));
    }

    [Theory]
    [InlineData("", PortalFixture.Password, "Informe usuário e senha.")]
    [InlineData(PortalFixture.Username, "errada", "Usuário ou senha inválidos.")]
    [InlineData("", null, "Informe o usuário ou e-mail acima.")]
    [InlineData(PortalFixture.Username, null, "Solicitação registrada. O administrador do portal vai redefinir sua senha.")]
    public void LoginScreen_ShowsWhatItRefusesAndThePortalsAnswers(string username, string? password, string expected)
    {
        QuickTestSettingsStore.Save(Portable());
        Run(() => new LoginForm(QuickTestSettingsStore.Load()), form =>
        {
            var status = Get<Label>(form, "_status");
            var before = status.Text;
            Get<TextBox>(form, "_username").Text = username;
            Get<TextBox>(form, "_password").Text = password ?? "";
            // A null password asks for the reset instead of signing in.
            if (password is null) Call(Get<LinkLabel>(form, "_forgot"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            else Click(form, "ENTRAR");
            Until(() => status.Text != before && !status.Text.EndsWith("..."));

            Assert.Equal(expected, status.Text);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
        Assert.False(QuickTestSettingsStore.Load().HasPersistentSession);
    }

    [Fact]
    public async Task Window_SendsTheOutboxAndItsPrintAgentReportsTheClaimedJob()
    {
        using var sync = new PortalSyncService();
        var login = await sync.LoginAsync(Portable(), PortalFixture.Username, PortalFixture.Password);
        var settings = Portable() with
        {
            PortalSessionToken = login.SessionToken!, TechnicianUserId = login.User!.Id, TechnicianUsername = login.User.Username,
            AssetPrinterName = "tcp://127.0.0.1:9", DefectPrinterName = "tcp://127.0.0.1:9"
        };
        QuickTestSettingsStore.Save(settings);
        var sessionId = Guid.NewGuid();
        await sync.QueueFirstAsync(new PortableDiagnostic(sessionId, "SN-JANELA", "SN-JANELA", "Dell", "OptiPlex 7090", "Desktop", "Intel", "8 GB", "SSD",
            login.User.Id, login.User.FullName, DateTime.Now.AddMinutes(-5), DateTime.Now, "Aprovado",
            [new TestResult("usb", "Portas USB", DiagnosticState.Approved, "Todas as portas responderam", "Funcional")], false));
        _portal.WriteJobs(PortalFixture.Job(70, "defect", "LVX-JANELA"));

        Run(() => new QuickTestForm(false, forcedEquipmentType: "Desktop"), form =>
        {
            // The window stays open until the sync has answered (the indicator starts green, with no
            // description) and the agent has reported the job.
            var indicator = Get<Label>(form, "_connectionIndicator");
            Until(() => indicator.AccessibleDescription is not null && Reported(_portal.ReadState()));
            Assert.Equal((Theme.Green, "1 teste(s) sincronizado(s)"), (indicator.ForeColor, indicator.AccessibleDescription));
            Assert.DoesNotContain("aguardando sincronização", Get<Label>(form, "_footerStatus").Text);
        });

        Assert.Equal(0, sync.PendingCount);
        var state = _portal.ReadState();
        Assert.True(Reported(state), _portal.Log);
        var sent = state.GetProperty("diagnostics").EnumerateArray().Select(d => d.GetProperty("diagnostic"))
            .Single(d => d.GetProperty("sessionId").GetString() == sessionId.ToString());
        Assert.Equal("Aprovado", sent.GetProperty("tests")[0].GetProperty("status").GetString());
        // Under Mono the print step fails at WPF's Application; the outcome still reaches the portal.
        Assert.Equal("failed", state.GetProperty("jobs").GetProperty("70").GetProperty("status").GetString());
        Assert.Contains("PresentationFramework", state.GetProperty("jobs").GetProperty("70").GetProperty("error").GetString());
    }

    private static bool Reported(System.Text.Json.JsonElement state) =>
        state.GetProperty("jobs").TryGetProperty("70", out var job) && job.GetProperty("status").GetString() != "claimed";

    [Fact]
    public void Logout_ClearsTheSessionAndRestartsTheProgram()
    {
        QuickTestSettingsStore.Save(Portable() with
        {
            PortalSessionToken = "sessao-da-ana", TechnicianUserId = PortalFixture.UserId, TechnicianUsername = PortalFixture.Username,
            TechnicianFullName = PortalFixture.FullName
        });
        // Mono's Application.Restart starts the entry assembly again; the test host has none, so
        // the restart stops at once with NotSupportedException instead of ending the tests.
        Assert.Null(System.Reflection.Assembly.GetEntryAssembly());
        Run(() => new QuickTestForm(false, forcedEquipmentType: "Desktop"), form =>
        {
            Answer<Form>(box => Click(box, "Yes"), box => box.GetType().Name == "MessageBoxForm");
            var restart = Assert.Throws<System.Reflection.TargetInvocationException>(() => Click(Get<Label>(form, "_accountLabel")));
            Assert.IsType<NotSupportedException>(restart.InnerException);
            Assert.Contains("Application.Restart", restart.InnerException.StackTrace);
        });

        var settings = QuickTestSettingsStore.Load();
        Assert.False(settings.HasPersistentSession);
        Assert.Equal("", settings.TechnicianFullName);
    }
}
