using System.Drawing;
using System.Windows.Forms;
using NetDetect.Models;
using NetDetect.Services;
using NetDetect.UI;
using Xunit;
using static NetDetect.Tests.TestEnvironment;

namespace NetDetect.Tests;

/// <summary>
/// The jobs of the started program, driven through MainForm as Program starts it.
/// </summary>
public class MainFormTests
{
    public MainFormTests() => SeedSettings();

    [Fact]
    public void Start_ShowsWorkspaces_AndF1F2SwitchTabs()
    {
        var form = NewMainForm();
        Assert.NotNull(form.MainMenuStrip);
        Assert.True(Field<Panel>(form, "_panelClientWorkspace").Visible);

        Call(form, "MainForm_KeyDown", form, new KeyEventArgs(Keys.F2));
        Assert.True(Field<Panel>(form, "_panelServerWorkspace").Visible);
        Assert.False(Field<Panel>(form, "_panelClientWorkspace").Visible);

        Call(form, "MainForm_KeyDown", form, new KeyEventArgs(Keys.F1));
        Assert.True(Field<Panel>(form, "_panelClientWorkspace").Visible);
    }

    [Fact]
    public void AdapterMonitor_FillsComboAndCards_AndAutoDetectChoiceSurvivesRestart()
    {
        var form = NewMainForm();
        var combo = Field<ComboBox>(form, "_cboAdapters");
        PumpUntil(() => Field<NetworkInfoSnapshot?>(form, "_currentSnapshot") != null && combo.SelectedItem != null);

        var snapshot = Field<NetworkInfoSnapshot>(form, "_currentSnapshot");
        var selected = (AdapterItem)combo.SelectedItem!;
        Assert.Equal(snapshot.AdapterId, selected.Id);
        Assert.Contains(selected.Name, combo.Text);
        Assert.Equal(snapshot.MacAddress, Field<InfoCard>(form, "_cardMac").ValueText);
        Assert.Equal(snapshot.SubnetMaskFormatted, Field<InfoCard>(form, "_cardMask").ValueText);

        Field<CheckBox>(form, "_chkAutoDetect").Checked = false;
        Assert.False(Field<NetworkMonitor>(form, "_networkMonitor").AutoDetectActive);
        Assert.False(Field<ToolStripMenuItem>(form, "_menuAutoDetectToggle").Checked);

        var restarted = NewMainForm();
        Assert.False(Field<CheckBox>(restarted, "_chkAutoDetect").Checked);
        Assert.False(Field<NetworkMonitor>(restarted, "_networkMonitor").AutoDetectActive);
    }

    [Fact]
    public void Ping_ShowsOnlineForTheConfiguredTarget()
    {
        var form = NewMainForm();
        var card = Field<InfoCard>(form, "_cardPing");
        PumpUntil(() => card.ValueText.StartsWith("ONLINE"));
        Assert.Contains("127.0.0.1", card.Subtitle);
    }

    [Fact]
    public void SoundMenu_TogglesBeeps_AndTheChoiceIsSaved()
    {
        var form = NewMainForm();
        var item = Field<ToolStripMenuItem>(form, "_menuSoundToggle");

        item.PerformClick();
        Assert.False(SoundService.SoundEnabled);
        Assert.False(item.Checked);
        Assert.False(AppSettings.Load().SoundEnabled);

        item.PerformClick();
        Assert.True(SoundService.SoundEnabled);
        Assert.True(AppSettings.Load().SoundEnabled);
    }

    [Fact]
    public void ServerTab_StartsReceivesATestAndStops()
    {
        var form = NewMainForm();
        int port = FreePort();
        Call(form, "SwitchToTab", 1);
        Field<NumericUpDown>(form, "_numServerPort").Value = port;
        var badge = Field<RoundedButton>(form, "_lblServerStatusBadge");

        Field<RoundedButton>(form, "_btnStartServer").PerformClick();
        Assert.Contains($"ONLINE (PORTA {port})", badge.Text);
        Assert.True(Field<RoundedButton>(form, "_btnStopServer").Enabled);
        Assert.False(Field<NumericUpDown>(form, "_numServerPort").Enabled);

        var client = new SpeedClient();
        var test = client.RunTestAsync("127.0.0.1", 2, 2, port);
        var history = Field<ListView>(form, "_lvServerHistory");
        PumpUntil(() => history.Items.Count == 1 && test.IsCompleted);
        Assert.Equal("127.0.0.1", history.Items[0].SubItems[1].Text);
        Assert.Equal("2", history.Items[0].SubItems[3].Text);
        Assert.StartsWith("Média: ", Field<InfoCard>(form, "_cardServerLast").ValueText);
        Assert.Contains("127.0.0.1", Field<TextBox>(form, "_txtServerLog").Text);

        Field<RoundedButton>(form, "_btnStopServer").PerformClick();
        Assert.Contains("SERVIDOR PARADO", badge.Text);
        Assert.True(Field<NumericUpDown>(form, "_numServerPort").Enabled);
    }

    [Fact]
    public void ServerAutoStartAndPort_SurviveRestart()
    {
        var form = NewMainForm();
        int port = FreePort();
        Field<NumericUpDown>(form, "_numServerPort").Value = port;
        Field<CheckBox>(form, "_chkAutoStartServer").Checked = true;

        var restarted = NewMainForm();
        Assert.Equal(port, (int)Field<NumericUpDown>(restarted, "_numServerPort").Value);
        Assert.Contains($"ONLINE (PORTA {port})", Field<RoundedButton>(restarted, "_lblServerStatusBadge").Text);
        Field<SpeedServer>(restarted, "_speedServer").Stop();
    }

    [Fact]
    public void Capture_SavesPictureOfTheWindowAndCsvRow_AndClearsTheLabel()
    {
        var form = NewMainForm();
        // The window is left to map and paint, as it has when a user presses F12.
        var painted = DateTime.Now.AddSeconds(2);
        PumpUntil(() => DateTime.Now > painted && Field<NetworkInfoSnapshot?>(form, "_currentSnapshot") != null);
        Field<ToolStripMenuItem>(form, "_menuClearLabelToggle").PerformClick();
        var label = Field<TextBox>(form, "_txtPointLabel");
        label.Text = "SW01-P12";
        var before = Directory.GetFiles(EvidenceService.GetEvidenceFolder(), "SW01-P12_*.png");

        Call(form, "CaptureEvidenceAction");

        string image = Directory.GetFiles(EvidenceService.GetEvidenceFolder(), "SW01-P12_*.png").Except(before).Single();
        using (var bitmap = new Bitmap(image))
        {
            // A picture of the window holds many colours; a blank or background-only one does not.
            var colours = new HashSet<int>();
            for (int x = 0; x < bitmap.Width; x += 7)
                for (int y = 0; y < bitmap.Height; y += 7)
                    colours.Add(bitmap.GetPixel(x, y).ToArgb());
            Assert.True(colours.Count > 20, colours.Count.ToString());
        }
        Assert.Contains(";SW01-P12;Captura_Evidencia;", File.ReadAllText(EvidenceService.GetCsvPath()));
        Assert.EndsWith(": 1", Field<ToolStripStatusLabel>(form, "_lblEvidenceCount").Text);
        Assert.Equal(string.Empty, label.Text);
    }
}
