/*
 * Checks the logging and utility helpers against the file system, network and environment. It
 * covers dated log files written by RalvaVo and pruned by age, folder copy, filter and rename
 * helpers, and ConfigManager's XML settings round trip and its handling of corrupt files. It also
 * covers the packet delay derived from print speed and ServerEvents posting to a local HTTP
 * listener. Several tests change static state (ConfigManager.ConfigData and RegionData,
 * PrintSpeedSettings, environment variables), so each sets what it needs before asserting, and the
 * event test restores the environment in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Logger;
using Newtonsoft.Json.Linq;
using Utils;
using Xunit;

namespace Teltetro.Tests
{
    public class LoggerAndUtilsTests
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite so the read does not clash with a handle the logger may
        /// still hold open for writing.
        /// </summary>
        private static string ReadShared(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static string TodaysLog()
        {
            // The expected name is the current local date in yyyyMMdd form, an underscore and the
            // name given to Initialize, in the application's base directory.
            return Path.Combine(AppContext.BaseDirectory, DateTime.Now.ToString("yyyyMMdd") + "_LoggerTest.log");
        }

        [Fact]
        public void InitializeWritesDatedLogFile()
        {
            RalvaVo.Initialize("LoggerTest");

            RalvaVo.Info("settings loaded");

            // The line is expected to carry the calling class and method before the message,
            // separated by a comma.
            Assert.Contains("LoggerAndUtilsTests.InitializeWritesDatedLogFile, settings loaded", ReadShared(TodaysLog()));
        }

        [Fact]
        public void DeleteOldLogsRemovesOldAndUndatedFiles()
        {
            RalvaVo.Initialize("LoggerTest");
            RalvaVo.Info("today");
            // Files dated 15 and 13 days back bracket the age limit: the first must go and the
            // second must stay, so the cutoff lies between them.
            string old = Path.Combine(AppContext.BaseDirectory, DateTime.Now.AddDays(-15).ToString("yyyyMMdd") + "_LoggerTest.log");
            string recent = Path.Combine(AppContext.BaseDirectory, DateTime.Now.AddDays(-13).ToString("yyyyMMdd") + "_LoggerTest.log");
            // A log name without the date prefix is removed as well.
            string undated = Path.Combine(AppContext.BaseDirectory, "LoggerTest.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.WriteAllText(undated, "undated");

            RalvaVo.DeleteOldLogs();

            Assert.False(File.Exists(old));
            Assert.False(File.Exists(undated));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(TodaysLog()));
            // The kept file is deleted by hand so it does not pile up across runs.
            File.Delete(recent);
        }

        [Fact]
        public void FolderHelpersCopyFilterAndRename()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (string folder in new[] { "driver", "driver_backup", "empty" })
            {
                Assert.True(FolderHandler.CreateDirectory(Path.Combine(root, folder)));
            }
            FileHandler.GenerateTxtFile("setup.inf", Path.Combine(root, "driver"), "driver");
            FileHandler.GenerateTxtFile("setup.inf", Path.Combine(root, "driver_backup"), "backup");

            Assert.True(FolderHandler.GetChildFolders(root, out List<string> children));
            // Keeps children that hold setup.inf and whose name lacks _backup: driver_backup is
            // dropped by the suffix and empty by the missing file, leaving only driver.
            Assert.True(FolderHandler.GetFilteredChildFoldersUsingCriteria(children, "setup.inf", "_backup", out List<string> filtered));
            Assert.Equal(new[] { Path.Combine(root, "driver") }, filtered);

            string copy = Path.Combine(root, "copy");
            Assert.True(FolderHandler.CopyDirectory(filtered[0], copy));
            string renamed = Path.Combine(root, "renamed");
            Assert.True(FolderHandler.RenameDirectory(copy, renamed));
            Assert.Equal("driver", File.ReadAllText(Path.Combine(renamed, "setup.inf")));
            // Renaming moves the folder, so the old path no longer exists and can be reused as a
            // copy target below.
            Assert.False(FolderHandler.IsDirectoryExists(copy));

            // A relative source whose name is also in its file's name.
            string relative = Guid.NewGuid().ToString("N");
            Assert.True(FolderHandler.CreateDirectory(relative));
            FileHandler.GenerateTxtFile(relative + ".inf", relative, "relative");
            Assert.True(FolderHandler.CopyDirectory(relative, copy));
            // The file keeps its own name under the destination even though that name contains the
            // source folder's name.
            Assert.Equal("relative", File.ReadAllText(Path.Combine(copy, relative + ".inf")));
            Assert.True(FolderHandler.DeleteDirectory(relative));
            Assert.True(FolderHandler.DeleteDirectory(root));
        }

        [Fact]
        public void SettingsFilesRoundTripAndCorruptFileReadsFalse()
        {
            var configManager = new ConfigManager();
            Assert.True(configManager.WriteDefaultAppConfig());
            Assert.True(configManager.WriteDefaultRegionConfig());
            ConfigManager.ConfigData.ImageQuality = "1";
            // An empty print speed is stored and read back as "0".
            ConfigManager.ConfigData.PrintSpeed = "";
            ConfigManager.RegionData.Region = "2";
            ConfigManager.RegionData.IsLogCollection = true;
            Assert.True(configManager.SetConfiguration());
            Assert.True(configManager.SetRegionConfiguration());
            // Clearing the static settings makes the Get calls rebuild them from the files just
            // written.
            ConfigManager.ConfigData = null;
            ConfigManager.RegionData = null;

            Assert.True(configManager.GetConfiguration());
            Assert.True(configManager.GetRegionConfiguration());
            Assert.Equal("1", ConfigManager.ConfigData.ImageQuality);
            Assert.Equal("0", ConfigManager.ConfigData.PrintSpeed);
            // Values not set here come back as their defaults, including two function version
            // entries.
            Assert.Equal(ConfigManager.DefaultDeviceFilterValue, ConfigManager.ConfigData.DeviceFilterValue);
            Assert.Equal(2, ConfigManager.ConfigData.FunctionVersionInfos.Count);
            Assert.Equal("2", ConfigManager.RegionData.Region);
            Assert.True(ConfigManager.RegionData.IsLogCollection);

            string appConfigPath = Path.GetDirectoryName(typeof(ConfigManager).Assembly.Location) + "\\TeltetroAppConfig.xml";
            // A truncated XML document makes GetConfiguration return false rather than throw;
            // defaults are rewritten afterwards so later tests find valid files.
            File.WriteAllText(appConfigPath, "<teltetroAppConfig><filmType>");
            Assert.False(configManager.GetConfiguration());
            Assert.True(configManager.WriteDefaultAppConfig());
            // The region file path is the app config path with AppConfig swapped for RegionConfig;
            // an empty file there also reads as false.
            File.WriteAllText(appConfigPath.Replace("AppConfig", "RegionConfig"), "");
            Assert.False(configManager.GetRegionConfiguration());
            Assert.True(configManager.WriteDefaultRegionConfig());
        }

        [Fact]
        public void PacketDelayFollowsPrintSpeed()
        {
            // The test relies on this construction having set up ConfigManager.ConfigData before
            // PrintSpeed is written on it below.
            new ConfigManager();
            // Speeds "0", "1" and "2" give 5, 15 and 25 ms; a value that is not a number and a
            // null index both give 5.
            Assert.Equal(5, PrintSpeedSettings.GetPacketTransmissionDelayMs("0"));
            Assert.Equal(5, PrintSpeedSettings.GetPacketTransmissionDelayMs("fast"));
            ConfigManager.ConfigData.PrintSpeed = "1";
            // Without an argument the delay comes from the current print speed, here the "1" just
            // put in the config.
            Assert.Equal(15, PrintSpeedSettings.GetPacketTransmissionDelayMs());
            PrintSpeedSettings.CurrentPrintSpeedIndex = "2";
            Assert.Equal(25, PrintSpeedSettings.GetPacketTransmissionDelayMs());
            PrintSpeedSettings.CurrentPrintSpeedIndex = null;
            Assert.Equal(5, PrintSpeedSettings.GetPacketTransmissionDelayMs());
        }

        [Fact]
        public async Task ConnectSuccessEventReachesListener()
        {
            // Binding port 0 lets the OS pick a free port, which is released again so the
            // HttpListener can take it.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Points ServerEvents at the local listener instead of a remote host.
            Environment.SetEnvironmentVariable("POSTHOG_API_HOST", $"http://127.0.0.1:{port}");
            new ConfigManager();
            ConfigManager.RegionData.Region = "1";
            ConfigManager.ConfigData.DriverVersion = "1.2.0";
            try
            {
                ServerEvents.PostConnectSuccessEvent(12, 10, "TELTETRO-P-A3-70000001", "0100");

                Task<HttpListenerContext> request = listener.GetContextAsync();
                // Waits at most 10 seconds for the post, so a missing request fails the test
                // instead of hanging it.
                Assert.Same(request, await Task.WhenAny(request, Task.Delay(10000)));
                HttpListenerContext context = await request;
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                context.Response.StatusCode = 200;
                // Answers with status 200 and a small JSON body so the sender sees a completed
                // request.
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"status\": 1}"));
                context.Response.Close();

                Assert.Equal("POST", context.Request.HttpMethod);
                Assert.Equal("/capture", context.Request.Url.AbsolutePath);
                JObject sent = JObject.Parse(body);
                Assert.Equal("connect_success", (string)sent["event"]);
                JToken properties = sent["properties"];
                Assert.Equal("TELTETRO-P-A3-70000001", (string)properties["device_id"]);
                Assert.Equal("0100", (string)properties["fw_version"]);
                // Counts are read as doubles so the check holds whether the JSON number was
                // written as an integer or with a fraction.
                Assert.Equal(12, (double)properties["total_print_attempt_count"]);
                Assert.Equal(10, (double)properties["total_print_success_count"]);
                // The region "1" set above is expected to be sent as "us".
                Assert.Equal("us", (string)properties["$set"]["region"]);
                Assert.Equal("1.2.0", (string)properties["$app_version"]);

                Task<HttpListenerContext> another = listener.GetContextAsync();
                // No second request may arrive within 500 ms, since the connect event is posted
                // once; the still-pending request is then reused for the print event.
                Assert.NotSame(another, await Task.WhenAny(another, Task.Delay(500)));

                // The print time carries the local offset, so it must be local clock time.
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                // ClearCachedData makes .NET pick up the new TZ value, so local time is now nine
                // hours ahead of UTC.
                TimeZoneInfo.ClearCachedData();
                ServerEvents.PostPrintSuccessEvent(1, "TELTETRO-P-A3-70000001");
                Assert.Same(another, await Task.WhenAny(another, Task.Delay(10000)));
                context = await another;
                sent = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                context.Response.Close();
                // The stamp is converted to UTC using its own offset; if the clock time and the
                // offset disagreed, it would land hours away from now and miss the one-minute
                // window.
                DateTime printedAt = sent["properties"]["printed_at"].Value<DateTime>().ToUniversalTime();
                Assert.InRange((DateTime.UtcNow - printedAt).TotalMinutes, -1, 1);
            }
            finally
            {
                // Restores the environment even when an assertion fails, so the event host and
                // time zone do not leak into other tests.
                Environment.SetEnvironmentVariable("POSTHOG_API_HOST", null);
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
