// Программа сервера 005, как её запускает README: Mono под xvfb-run -a, с аргументом hide, из своего рабочего каталога,
// где settings.xml даёт ей свой порт (8084 занят ядром сервера других тестов).
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using ConfiguratorTypes.Protocol;
using Xunit;
using static ConfiguratorTypes.Connections.ENConnectorType;

namespace ConfiguratorTests
{
    public class ServerAppTests
    {
        [Fact]
        public void ServerProgramAnswersAndClosesOnCommand()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var url = $"http://localhost:{ServerFixture.FreePort()}/";
            File.WriteAllText(Path.Combine(dir, "settings.xml"), $"<Root><serverURL>{url}</serverURL></Root>");
            // setsid: xvfb-run, его Xvfb и mono — одна группа процессов, её и убиваем, если программа не закрылась
            var p = Process.Start(new ProcessStartInfo("setsid", $"xvfb-run -a mono {ServerFixture.Root}/build/Server/RaldevexConfiguratorServer.exe hide")
                { WorkingDirectory = dir, UseShellExecute = false });
            try
            {
                CommandResult r = null;
                for (int i = 0; i < 60 && r == null && !p.HasExited; i++)
                    try { r = ServerFixture.Post(ServerFixture.Cmd("getConnectorParams", SerialPort), timeout: 5000, url: url); }
                    catch (WebException) { Thread.Sleep(500); }
                Assert.True(r?.IsSuccess);
                Assert.True(ServerFixture.Post(ServerFixture.Cmd("closeServer", SerialPort), url: url).IsSuccess);
                Assert.True(p.WaitForExit(30000));
            }
            finally
            {
                if (!p.HasExited) Process.Start("kill", $"-9 -- -{p.Id}").WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
