using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Update.Tests
{
    public class StartTests
    {
        // The start: the main window comes up with the hero and shows the online count that the
        // stand-in computed.
        [Fact]
        public void MainWindowShowsTheStandInsOnlineCount()
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    string json;
                    using (var web = new WebClient()) json = web.DownloadString(Stand.Server.BaseUrl + "online.php");
                    string expected = Regex.Match(json, "\"online\":(\\d+)").Groups[1].Value;
                    Label online = Ui.Field<Label>(Ui.Field<HeroPanel>(f, "_hero"), "_online");
                    await Ui.Until(() => online.Text == LauncherText.T("status.online") + ": " + expected);
                }
            });
        }
    }
}
