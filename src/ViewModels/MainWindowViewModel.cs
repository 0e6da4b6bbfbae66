/*
 * Runs a debugging window that reads a network data stream and talks to a TCP command server. The
 * constructor connects the network and starts two endless background loops. One loop polls data
 * packets under the network's DataLocker and collects each module serial as a hex string. The
 * other mirrors the client's connection state, reconnects when the remote endpoint address
 * changes, and then reloads the mapping data. The public action methods send fixed or user-typed
 * text commands and write the replies into bound properties, whose setters raise change
 * notifications through ReactiveUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

using TauPlugin;
using TauPlugin.TauObjects;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI;

namespace TauDebugger.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        //Networking
        public TauNetwork network;
        public TauTCPClient cmdsrv;

        //GUI Elements
        private string moduleDataString;
        /// <summary>
        /// Hex serials of every module seen in data packets, without duplicates; added only while
        /// holding network.DataLocker.
        /// </summary>
        public List<string> MappingModules;
        /// <summary>
        /// Template names from the server's mapping_templates_list reply, without duplicates and
        /// never cleared; MappingTemplateSelectedIndex indexes into this list.
        /// </summary>
        public List<string> MappingTemplates;

        public string mappingModulesAvalonia;
        public List<string> mappingTemplatesAvalonia;

        private string mappingSchemeString;

        // Mapping selection
        private string mappingModuleSelectedString;
        /// <summary>
        /// -1 means no template is chosen; AddMappingData sends nothing until the index is above
        /// -1.
        /// </summary>
        private int mappingTemplateSelectedIndex = -1;

        private string hubIPString;

        //Command Server GUI Items
        private string userCommand;
        private string userCommandResponse;
        private bool isCmdSrvConnected;
        private bool isCalibrationInProgress;
        private string calibrationStatus;
        /// <summary>
        /// Derived flag, recomputed whenever the connection or calibration flag is set.
        /// </summary>
        public bool isCmdSrvGUIReady;

        public string ModuleDataString
        {
            get => moduleDataString;
            set => this.RaiseAndSetIfChanged(ref moduleDataString, value);
        }

        public string MappingModulesAvalonia
        {
            get => mappingModulesAvalonia;
            set => this.RaiseAndSetIfChanged(ref mappingModulesAvalonia, value);
        }

        public List<string> MappingTemplatesAvalonia
        {
            get => mappingTemplatesAvalonia;
            set => this.RaiseAndSetIfChanged(ref mappingTemplatesAvalonia, value);
        }

        public string MappingSchemeString
        {
            get => mappingSchemeString;
            set => this.RaiseAndSetIfChanged(ref mappingSchemeString, value);
        }

        public string MappingModuleSelectedString
        {
            get => mappingModuleSelectedString;
            set => this.RaiseAndSetIfChanged(ref mappingModuleSelectedString, value);
        }

        public int MappingTemplateSelectedIndex
        {
            get => mappingTemplateSelectedIndex;
            set => this.RaiseAndSetIfChanged(ref mappingTemplateSelectedIndex, value);
        }

        public string HubIPString
        {
            get => hubIPString;
            set => this.RaiseAndSetIfChanged(ref hubIPString, value);
        }

        public string UserCommand
        {
            get => userCommand;
            set => this.RaiseAndSetIfChanged(ref userCommand, value);
        }

        public string UserCommandResponse
        {
            get => userCommandResponse;
            set => this.RaiseAndSetIfChanged(ref userCommandResponse, value);
        }

        public bool IsCmdSrvConnected
        {
            get => isCmdSrvConnected;
            set {
                this.RaiseAndSetIfChanged(ref isCmdSrvConnected, value);
                // Recomputed from both flags so the command controls are enabled only when
                // connected and not calibrating; connected true with calibration true gives false.
                IsCmdSrvGUIReady = isCmdSrvConnected && !isCalibrationInProgress;
            }
        }

        public bool IsCalibrationInProgress
        {
            get => isCalibrationInProgress;
            set {
                this.RaiseAndSetIfChanged(ref isCalibrationInProgress, value);
                IsCmdSrvGUIReady = isCmdSrvConnected && !isCalibrationInProgress;
            }
        }

        public string CalibrationStatus
        {
            get => calibrationStatus;
            set => this.RaiseAndSetIfChanged(ref calibrationStatus, value);
        }

        public bool IsCmdSrvGUIReady
        {
            get => isCmdSrvGUIReady;
            set => this.RaiseAndSetIfChanged(ref isCmdSrvGUIReady, value);
        }

        // Constructor
        public MainWindowViewModel(TauNetwork _network)
        {
            cmdsrv = new TauTCPClient();

            network = _network;
            // Connected before the loops start, because both loops read the packets and remoteEP
            // of this network.
            network.Connect();

            MappingModules = new List<string>();
            MappingTemplates = new List<string>();
            MappingModulesAvalonia = "";
            MappingTemplatesAvalonia = new List<string>();

            ModuleDataString = "Waiting for connection...";

            // Both loops run forever on the thread pool and set bound properties from those
            // threads.
            Task.Run(() => {GetModuleData();});
            Task.Run(() => {HandleCmdsrvConnection();});
        }

        // Grab module data from UDP data stream
        private void GetModuleData()
        {
            while (true)
            {
                // The same lock guards the read of MappingModules in UpdateMappingData, so the
                // list is not joined while a serial is being added.
                lock(network.DataLocker)
                {
                    DataPacket p = network.GetDataPacket();
                    if (p != null)
                    {
                        ModuleDataString = p.ToString();
                        foreach(Module m in p.modules)
                        {
                            // Lowercase hex without padding, so serial 255 becomes "ff"; this
                            // string is what the mapping commands send as the module.
                            string mstr = m.serial.ToString("x");
                            if (!MappingModules.Contains(mstr))
                            {
                                MappingModules.Add(mstr);
                            }
                        }
                    }
                }
                // A short pause between polls keeps the loop from spinning at full speed.
                Thread.Sleep(9);
            }
        }

        // Handle the connection to the hub TCP server and detect if the IP changes
        private void HandleCmdsrvConnection()
        {
            while (true)
            {
                // The setter is called only on a change, so the GUI flag is not recomputed every
                // pass.
                if (IsCmdSrvConnected != cmdsrv.connected)
                {
                    IsCmdSrvConnected = cmdsrv.connected;
                }

                string checkServerIP = network.remoteEP.Address.ToString();

                // Nothing is connected until the remote endpoint holds an address other than
                // 0.0.0.0.
                if (checkServerIP != "0.0.0.0")
                {
                    if (checkServerIP != HubIPString)
                    {
                        // On a new address, the old connection is dropped and a new one is opened.
                        // After a 100 ms wait, the mapping data is read over the new link.
                        HubIPString = checkServerIP;
                        cmdsrv.Disconnect();
                        cmdsrv.Connect(HubIPString);
                        Thread.Sleep(100);
                        UpdateMappingData();
                    }
                    else
                    {
                        // Same address but the link dropped: a reconnect is tried on each 500 ms
                        // pass.
                        if (!cmdsrv.connected)
                        {
                            cmdsrv.Connect(HubIPString);
                        }
                    }
                }
                Thread.Sleep(500);
            }
        }

        // Command server commands
        public void SendCommandRaw(string command)
        {
            // The reply is prefixed with the local time and the command, for example "14:03:07.42
            // in response to 'ping': " followed by the reply on the next line.
            UserCommandResponse = DateTime.Now.ToString("HH:mm:ss.ff") + $" in response to '{command}': \n" + cmdsrv.SendCommand(command);
        }
        public void SendCommand()
        {
            // A null or empty command sends nothing.
            if (UserCommand != null && UserCommand != "")
            {
                SendCommandRaw(UserCommand);
            }
        }

        public void SendPing()
        {
            SendCommandRaw("ping");
        }

        public void SendCmdList()
        {
            SendCommandRaw("cmd_list");
        }

        public void SendModuleList()
        {
            SendCommandRaw("module_list");
        }

        public void SendModuleErrors()
        {
            SendCommandRaw("module_errors");
        }

        public void SendThetaStats()
        {
            SendCommandRaw("theta_rf_stats");
        }

        public void SendThetaReset()
        {
            // The reply is discarded, so the response box keeps its previous text.
            cmdsrv.SendCommand("theta_reset");
        }

        public void StartCalibration()
        {
            // Set before the init command so the command controls are disabled at once.
            IsCalibrationInProgress = true;
            CalibrationStatus = cmdsrv.SendCommand("calibration_init");
            // Status is polled on a background thread so this method returns right after the init
            // reply.
            Task.Run(() => {CheckCalibrationStatus();});
        }

        public void CheckCalibrationStatus()
        {
            string response = "";

            // Wait for calibration to start up
            Thread.Sleep(200);

            response = cmdsrv.SendCommand("calibration_status");
            
            // The server is polled about every 200 ms until it replies exactly "IDLE". Each other
            // reply is shown as the status, so the final IDLE is never displayed.
            while (response != "IDLE")
            {
                CalibrationStatus = response;

                // This should not happen unless the server somehow crashes separate of the C# application
                if (response == "[DISCONNECTED]" || response == "[IOException]")
                {
                    break;
                }
                else
                {
                    response = cmdsrv.SendCommand("calibration_status");

                    Thread.Sleep(200);
                }
            }

            // Reached both on IDLE and on the two bracketed replies, so the controls are always
            // re-enabled when this loop ends.
            IsCalibrationInProgress = false;
        }

        // Open a new command prompt and SSH into the hub IP
        public void RunSSH()
        {
            // Only a string that parses as an IP address is put into the ssh command line.
            if (HubIPString != null && HubIPString != "" && System.Net.IPAddress.TryParse(HubIPString, out _))
            {
                new System.Diagnostics.Process
                {
                    StartInfo = 
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c ssh pi@" + HubIPString,
                        CreateNoWindow = false,
                        UseShellExecute = true,
                    }
                }.Start();
            }
        }

        /// <summary>
        /// Called by the connection loop after a reconnect. It reloads the scheme, merges new
        /// template names, and then rebuilds both GUI copies.
        /// </summary>
        public void UpdateMappingData()
        {
            // Grab server mappings
            MappingSchemeString = cmdsrv.SendCommand("mapping_get");

            //Grab clip mappings
            using(StringReader rdr = new StringReader(cmdsrv.SendCommand("mapping_templates_list")))
            {
                string curLine;
                // Each reply line is one template name; names already held are skipped, so the
                // list only grows across reconnects.
                while((curLine = rdr.ReadLine()) != null)
                {
                    if (!MappingTemplates.Contains(curLine))
                    {
                        MappingTemplates.Add(curLine);
                    }
                }
            }

            // Update GUI items
            // (the module list grows under the data lock in GetModuleData)
            lock(network.DataLocker)
            {
                // Modules "a1" and "b2" give "Connected modules: a1,b2".
                MappingModulesAvalonia = $"Connected modules: {String.Join(",",MappingModules)}";
            }

            // ComboBox requires a new list instance, so the property setter raises the change
            // notification.
            MappingTemplatesAvalonia = new List<string>(MappingTemplates);
        }

        public void AddMappingData()
        {
            // Needs both a module and a template chosen.
            if (!string.IsNullOrEmpty(MappingModuleSelectedString) && MappingTemplateSelectedIndex > -1)
            {
                // The index is applied to MappingTemplates, not to its GUI copy; they hold the
                // same items right after UpdateMappingData copies them.
                Console.WriteLine($"mapping_add {MappingModuleSelectedString}={MappingTemplates[MappingTemplateSelectedIndex]}");
                cmdsrv.SendCommand($"mapping_add {MappingModuleSelectedString}={MappingTemplates[MappingTemplateSelectedIndex]}");
                // The scheme is re-read so the display shows the server's state after the change.
                MappingSchemeString = cmdsrv.SendCommand("mapping_get");
            }
        }
        /// <summary>
        /// Same as AddMappingData but with the fixed template name left_arm, so no template
        /// selection is needed.
        /// </summary>
        public void SetMappingLeft()
        {
            if (!string.IsNullOrEmpty(MappingModuleSelectedString))
            {
                Console.WriteLine($"mapping_add {MappingModuleSelectedString}=left_arm");
                cmdsrv.SendCommand($"mapping_add {MappingModuleSelectedString}=left_arm");
                MappingSchemeString = cmdsrv.SendCommand("mapping_get");
            }
        }
        /// <summary>
        /// Like SetMappingLeft, with the fixed template name right_arm.
        /// </summary>
        public void SetMappingRight()
        {
            if (!string.IsNullOrEmpty(MappingModuleSelectedString))
            {
                Console.WriteLine($"mapping_add {MappingModuleSelectedString}=right_arm");
                cmdsrv.SendCommand($"mapping_add {MappingModuleSelectedString}=right_arm");
                MappingSchemeString = cmdsrv.SendCommand("mapping_get");
            }
        }
        
        /// <summary>
        /// Removes the mapping for the selected module serial and then re-reads the scheme.
        /// </summary>
        public void RemoveMappingData()
        {
            if (!string.IsNullOrEmpty(MappingModuleSelectedString))
            {
                cmdsrv.SendCommand($"mapping_remove {MappingModuleSelectedString}");
                MappingSchemeString = cmdsrv.SendCommand("mapping_get");
            }
        }
    }
}
