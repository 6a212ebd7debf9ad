using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Zensaro.ExtensionMenuLib.Example
{
    /// <summary>
    /// A Windows Forms host whose Tools menu is filled from the config files of one tool folder:
    /// the folder given as the first argument, else the exe's own folder.
    /// </summary>
    public class MainForm : Form
    {
        readonly ListBox _log = new ListBox { Dock = DockStyle.Fill };
        readonly WinFormsExtensionMenu _extensions = new WinFormsExtensionMenu();

        public MainForm(string toolFolder)
        {
            Text = "Extension menu example";
            ClientSize = new System.Drawing.Size(640, 240);
            MenuStrip menuStrip = new MenuStrip();
            ToolStripMenuItem tools = new ToolStripMenuItem("Tools");
            menuStrip.Items.Add(tools);
            Controls.Add(_log);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;

            _extensions.ParentWindow = this;
            _extensions.ExternalCommandSearchFolderOverride = toolFolder;
            _extensions.UpdateEnviroment += () => _extensions.CommandEnvironment = new Dictionary<string, string>
            {
                { "host", Text },
                { "clicked", DateTime.Now.ToString("T") }
            };
            _extensions.StatusMessage += Log;
            _extensions.ClickHandlerError += error => Log("error: " + error.Message);
            _extensions.AddMenuItems(tools);
        }

        /// <summary>
        /// Status and error lines arrive on worker and add-on threads.
        /// </summary>
        void Log(string line)
        {
            BeginInvoke((Action)(() => _log.Items.Add(line)));
        }

        [STAThread]
        static void Main(string[] args)
        {
            string toolFolder = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            Application.Run(new MainForm(toolFolder));
        }
    }
}
