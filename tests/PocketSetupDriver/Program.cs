using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alnotor.PocketSetup;

namespace Alnotor.Tests
{
    /// <summary>
    /// Plays the user of PocketSetup's window, in its own process so that the program's folder
    /// (Application.StartupPath) is this one, where the presets and setup files are laid. Each
    /// argument is one step: "instance=FOLDER" (registers an installed instance "Склад 1" whose
    /// configuration is in FOLDER, and prints its id), "serverinstance=FOLDER" (the same, reached
    /// through a Mobile SMARTS server at 127.0.0.1 on a port where none listens), "unregister" (the
    /// registered instances are disconnected, as the database manager does), "connect" (the folder
    /// named by ALNOTOR_RAPI_DEVICE is made: the Windows terminal is plugged in), "wait=MS" (events
    /// are handled for MS milliseconds), "tick" (the timer looks for a terminal), "preset=NAME", "code" (the
    /// get-code button), "copy" (the copy button), "folder=PATH" ("<Выберите конфигурацию>", its folder dialog answered with PATH; none: cancelled),
    /// "text=FIELD=VALUE", "answer=Yes|No" (how message boxes are answered from then on), "setup"
    /// (the install button). After each step it prints the state: "panel", "preset", "code", "setup", and each
    /// message box as "dialog: TEXT". Arguments after "--" are the program's own (e.g. /id ID).
    /// </summary>
    static class Program
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        [STAThread]
        static int Main(string[] args)
        {
            int split = Array.IndexOf(args, "--");
            string[] steps = split < 0 ? args : args.Take(split).ToArray();
            string[] programArgs = split < 0 ? new string[0] : args.Skip(split + 1).ToArray();

            DialogResult answer = DialogResult.Yes;
            string folder = null;
            var answered = new HashSet<Form>();
            var dialogTimer = new Timer { Interval = 50 };
            dialogTimer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => (f.GetType().Name == "MessageBoxForm" || f.GetType().Name == "DialogForm") && f.Visible).ToArray())
                {
                    if (!answered.Add(box))
                        continue;
                    if (box.GetType().Name == "DialogForm")
                    {
                        object dialog = box.GetType().GetField("owner", Private).GetValue(box);
                        dialog.GetType().GetField("selectedPath", Private).SetValue(dialog, folder);
                        box.DialogResult = DialogResult.OK;
                        continue;
                    }
                    Console.WriteLine("dialog: " + ((string)box.GetType().GetField("msgbox_text", Private).GetValue(box)).Replace("\n", " "));
                    box.DialogResult = answer;
                }
            };
            dialogTimer.Start();

            var form = new MainForm(programArgs);
            form.Show();
            Get<Timer>(form, "timer1").Enabled = false;
            Application.DoEvents();

            foreach (string step in steps)
            {
                string value = step.Contains("=") ? step.Substring(step.IndexOf('=') + 1) : "";
                switch (step.Split('=')[0])
                {
                    case "instance": Console.WriteLine("instance: " + InstallInstance(value, false)); continue;
                    case "serverinstance": Console.WriteLine("instance: " + InstallInstance(value, true)); continue;
                    case "unregister":
                        var apps = new Infrastructure.AppsManager();
                        foreach (var registered in apps.GetAppInstances(true).ToArray())
                            apps.RemoveInstance(registered);
                        break;
                    case "connect": System.IO.Directory.CreateDirectory(Environment.GetEnvironmentVariable("ALNOTOR_RAPI_DEVICE")); break;
                    case "wait":
                        for (DateTime end = DateTime.Now.AddMilliseconds(int.Parse(value)); DateTime.Now < end; System.Threading.Thread.Sleep(20))
                            Application.DoEvents();
                        break;
                    case "tick": Call(form, "timer1_Tick", form, EventArgs.Empty); break;
                    case "preset": Get<ComboBox>(form, "presetsBox").SelectedItem = value; break;
                    case "code": Call(form, "getDeviceCodeButton_Click", form, EventArgs.Empty); break;
                    case "copy":
                        Call(form, "copyToBufferButton_Click", form, EventArgs.Empty);
                        Console.WriteLine("clipboard: " + Clipboard.GetText());
                        break;
                    case "folder":
                        folder = value;
                        Get<ComboBox>(form, "chooseConfigComboBox").SelectedIndex = Get<ComboBox>(form, "chooseConfigComboBox").Items.Count - 1;
                        break;
                    case "text": Get<Control>(form, value.Split('=')[0]).Text = value.Split('=')[1]; break;
                    case "answer": answer = (DialogResult)Enum.Parse(typeof(DialogResult), value); break;
                    case "setup": Call(form, "setupButton_Click", form, EventArgs.Empty); break;
                    default: throw new ArgumentException(step);
                }
                Application.DoEvents();
                string panel = Get<Panel>(form, "mainPanel").Visible ? "main" : Get<Panel>(form, "androidPanel").Visible ? "android" : Get<Panel>(form, "waitPanel").Visible ? "wait" : "none";
                Console.WriteLine("panel: " + panel);
                Console.WriteLine("preset: " + Get<ComboBox>(form, "presetsBox").Text);
                Console.WriteLine("code: " + Get<TextBox>(form, "deviceCodeTextBox").Text);
                Console.WriteLine("copy: " + Get<Button>(form, "copyToBufferButton").Enabled);
                Console.WriteLine("config: " + Get<ComboBox>(form, "chooseConfigComboBox").Text + " / " + Get<Label>(form, "configAuthorLabel").Text);
                Console.WriteLine("choose: " + Get<ComboBox>(form, "chooseConfigComboBox").Enabled);
                Console.WriteLine("setup: " + Get<Button>(form, "setupButton").Enabled);
            }

            form.Close();
            dialogTimer.Dispose();
            return 0;
        }

        static string InstallInstance(string folder, bool server)
        {
            System.IO.Directory.CreateDirectory(folder);
            var instance = new Infrastructure.AppInstance { Id = Guid.NewGuid().ToString(), AppId = "MobileSMARTS", Name = "Склад 1", Folder = folder };
            var settings = Infrastructure.AppInstanceSettings.CreateNewForLocalDB(null);
            if (server)
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                settings.ServerSettings.DataService.Port = (ushort)((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                settings.Mode = Infrastructure.AppInstanceMode.Server;
            }
            instance.SaveSettings(settings);
            new Infrastructure.AppsManager().AddInstance(instance);
            Common.Serializer.Serialize(new Warehouse.Environment { OwnerUserName = "Иванов", LastUpdate = new DateTime(2024, 5, 1), Comment = "Склад" }, System.IO.Path.Combine(folder, "Alnotor.Warehouse.Environment.xml"));
            Common.Serializer.Serialize(new Warehouse.Authorization(), System.IO.Path.Combine(folder, "Alnotor.Warehouse.Authorization.xml"));
            return instance.Id;
        }

        static T Get<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, Private).GetValue(form);
        }

        static void Call(object form, string method, params object[] args)
        {
            form.GetType().GetMethod(method, Private).Invoke(form, args);
        }
    }
}
