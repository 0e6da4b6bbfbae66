/*
 * Runs the view model's hub jobs against the in-process TauHub.Hub that ViewModelFixture.Connected
 * starts with modules 1a and ff. Each test begins with the view model connected to the command
 * server and holding the mapping templates. The view model is shared by the whole collection, so
 * the mapping test removes the entry it adds. TcpClientRules drives its own TauTCPClient. The SSH
 * test puts a script first on PATH in place of the console.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TauDebugger.ViewModels;
using Xunit;

namespace TauDebugger.Tests
{
    /// <summary>The jobs that talk to the hub, through the shared view model and the stand-in.</summary>
    [Collection("View model with hub")]
    public class HubJobTests
    {
        private readonly MainWindowViewModel vm;

        public HubJobTests(ViewModelFixture fixture)
        {
            vm = fixture.Connected();
        }

        [Fact]
        public void FindsHubStreamsModulesAndLoadsMapping()
        {
            // DataPacket prints serials in lowercase hex, so both of the Hub's modules have
            // arrived once these lines appear.
            ViewModelFixture.WaitFor(() => vm.ModuleDataString.Contains("module 1a:") && vm.ModuleDataString.Contains("module ff:"));
            Assert.Equal("127.0.0.1", vm.HubIPString);
            Assert.True(vm.IsCmdSrvConnected);
            Assert.Equal(new[] { "left_arm", "right_arm" }, vm.MappingTemplatesAvalonia);

            bool templatesRaised = false;
            // UpdateMappingData must raise the templates notification even though the list it
            // reloads is the same.
            vm.PropertyChanged += (s, e) => templatesRaised |= e.PropertyName == nameof(vm.MappingTemplatesAvalonia);
            vm.UpdateMappingData();
            Assert.True(templatesRaised);
        }

        [Fact]
        public void QuickAndTypedCommandsShowTheAnswer()
        {
            vm.SendPing();
            // The response is a time of hours, minutes, seconds and hundredths, the command in
            // quotes, then the Hub's answer, which for ping keeps its "ping " prefix.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d in response to 'ping': \nping pong$", vm.UserCommandResponse);

            vm.UserCommand = "module_list";
            vm.SendCommand();
            // Unlike ping, the module list appears without the Hub's "module_list " prefix.
            Assert.EndsWith("in response to 'module_list': \n1a\nff", vm.UserCommandResponse);

            vm.UserCommand = "";
            // Whatever SendCommand does with an empty command, the response must still end with
            // the module list.
            vm.SendCommand();
            Assert.EndsWith("1a\nff", vm.UserCommandResponse);
        }

        [Fact]
        public void CalibrationDisablesCommandsUntilIdle()
        {
            vm.StartCalibration();
            // The command controls are disabled at once, before any calibration status has been
            // polled.
            Assert.False(vm.IsCmdSrvGUIReady);
            ViewModelFixture.WaitFor(() => !vm.IsCalibrationInProgress);
            // The Hub calibrates for two seconds. Once the job ends, the status still holds a
            // CALIBRATING text rather than IDLE.
            Assert.StartsWith("CALIBRATING", vm.CalibrationStatus);
            Assert.True(vm.IsCmdSrvGUIReady);
        }

        [Fact]
        public void ThetaResetStartsTheStatsAgain()
        {
            // Asks the Hub for its stats and reads the "pages sent" counter out of the response
            // text.
            Func<int> pagesSent = () => {
                vm.SendThetaStats();
                return int.Parse(Regex.Match(vm.UserCommandResponse, @"pages sent: (\d+)").Groups[1].Value);
            };
            // A body with two modules and no mapping is 28 bytes, one 32-byte page, so one client
            // adds about a page per 50 ms stream tick and passes 20 in roughly a second.
            ViewModelFixture.WaitFor(() => pagesSent() > 20);
            vm.SendThetaReset();
            // Only a few ticks pass between the reset and this read, so a counter that really
            // restarted stays under 20.
            Assert.True(pagesSent() < 20);
        }

        [Fact]
        public void MappingEditorChangesTheHubsMapping()
        {
            vm.MappingModuleSelectedString = "ff";
            vm.SetMappingLeft();
            // The scheme is reloaded from the Hub, whose mapping text is sorted "serial=name"
            // lines.
            Assert.Equal("ff=left_arm", vm.MappingSchemeString);
            // The mapping then travels in the data stream, and DataPacket shows the name in
            // brackets after the serial.
            ViewModelFixture.WaitFor(() => vm.ModuleDataString.Contains("module ff [left_arm]:"));

            // Index 1 is right_arm in the Hub's template list. The Hub keys its mapping by module,
            // so this overwrites ff's left_arm entry.
            vm.MappingTemplateSelectedIndex = 1;
            vm.AddMappingData();
            Assert.Equal("ff=right_arm", vm.MappingSchemeString);
            vm.RemoveMappingData();
            Assert.Equal("", vm.MappingSchemeString);

            // With no template selected, or no module selected, AddMappingData must leave the
            // scheme text untouched.
            vm.MappingSchemeString = "unchanged";
            vm.MappingTemplateSelectedIndex = -1;
            vm.AddMappingData();
            vm.MappingTemplateSelectedIndex = 0;
            vm.MappingModuleSelectedString = "";
            vm.AddMappingData();
            Assert.Equal("unchanged", vm.MappingSchemeString);
        }

        [Fact]
        public void TcpClientRules()
        {
            TauTCPClient client = new TauTCPClient();
            // A client that never connected answers [DISCONNECTED]. An empty address returns an
            // empty string and leaves it disconnected.
            Assert.Equal("[DISCONNECTED]", client.SendCommand("ping"));
            Assert.Equal("", client.Connect(""));
            Assert.False(client.connected);

            client.Connect("127.0.0.1");
            // The Hub's "unknown command" reply has no command-word prefix, and the client marks
            // it [INVALID].
            Assert.Equal("[INVALID] unknown command", client.SendCommand("no_such_command"));

            // Two threads at once each get the reply to their own command.
            int wrong = 0;
            // 400 parallel calls alternate two commands with different answers, so any reply
            // handed to the wrong caller is counted.
            Parallel.For(0, 400, i => {
                bool ping = i % 2 == 0;
                if (client.SendCommand(ping ? "ping" : "module_list") != (ping ? "ping pong" : "1a\nff"))
                    Interlocked.Increment(ref wrong);
            });
            Assert.Equal(0, wrong);
            client.Disconnect();

            // A server that closes after the greeting and switch_to: the next command finds it gone.
            TcpListener closing = new TcpListener(IPAddress.Parse("127.0.0.2"), 19912);
            closing.Start();
            Task server = Task.Run(() => {
                using (TcpClient c = closing.AcceptTcpClient())
                {
                    c.GetStream().Write(Encoding.ASCII.GetBytes("hello"));
                    // Takes whatever Connect sends after the greeting before replying and closing.
                    c.GetStream().Read(new byte[1024]);
                    c.GetStream().Write(Encoding.ASCII.GetBytes("switch_to ok"));
                }
            });
            client.Connect("127.0.0.2");
            // Waiting ensures the server has closed the socket before the ping is sent.
            server.Wait();
            Assert.Equal("[DISCONNECTED]", client.SendCommand("ping"));
            Assert.False(client.connected);
            closing.Stop();
        }

        [Fact]
        public void SshStartsTheConsoleFromPathWithTheHubAddress()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string console = Path.Combine(dir, "cmd.exe");
            // The script records its arguments in a file beside itself, so the test sees how
            // RunSSH starts the console without running one.
            File.WriteAllText(console, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\n");
            // The execute bit lets the script be found and run through PATH. SetUnixFileMode
            // throws on Windows, so this test needs Unix.
            File.SetUnixFileMode(console, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
                vm.RunSSH();
            }
            finally
            {
                // PATH is restored in finally so later code sees the usual value even if RunSSH
                // throws.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            string args = Path.Combine(dir, "args");
            // The console runs in its own process, so the test polls until the file exists and is
            // not empty, since the shell may create it before echo writes.
            ViewModelFixture.WaitFor(() => File.Exists(args) && File.ReadAllText(args) != "");
            // Whether RunSSH passes one argument or several, echo joins them with spaces and ends
            // with a newline.
            Assert.Equal("/c ssh pi@127.0.0.1\n", File.ReadAllText(args));
            Directory.Delete(dir, true);
        }
    }
}
