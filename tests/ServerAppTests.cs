// Программа сервера 005, как её запускает README: Mono под xvfb-run -a, из своего рабочего каталога,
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
        /// <summary> Запуск в новом каталоге с этим settings.xml; setsid: xvfb-run, его Xvfb и mono — одна группа процессов </summary>
        static Process Start(string dir, string settings, string args)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.xml"), settings);
            return Process.Start(new ProcessStartInfo("setsid", $"xvfb-run -a mono {ServerFixture.Root}/build/Server/RaldevexConfiguratorServer.exe {args}")
                { WorkingDirectory = dir, UseShellExecute = false });
        }

        /// <summary> Группа убивается, если программа ещё идёт </summary>
        static void Stop(Process p, string dir)
        {
            if (!p.HasExited) Process.Start("kill", $"-9 -- -{p.Id}").WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ServerProgramAnswersAndClosesOnCommand()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var url = $"http://localhost:{ServerFixture.FreePort()}/";
            var p = Start(dir, $"<Root><serverURL>{url}</serverURL></Root>", "hide");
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
                Stop(p, dir);
            }
        }

        [Fact]
        public void ServerProgramWithBrokenSettingsWaitsOnItsMessage()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var p = Start(dir, "<Root><serverURL>", "");
            try
            {
                // Окно настроек не построилось: причина ждёт в окне сообщения, и ни show пустого окна,
                // ни его таймер (5 с) программу не роняют
                Assert.False(p.WaitForExit(8000));
            }
            finally
            {
                Stop(p, dir);
            }
        }
    }
}
