/*
 * Builds a WinForms ToolStrip menu from the entries found by ExtensionMenuBase and runs the one
 * that is clicked. Each item carries its entry in Tag and gets an icon from the command's program,
 * from cmd.exe or from the add-on assembly. For add-on runs, the parent form is disabled while a
 * modal add-on runs, and the ModalHandlerEvent that Run hooks re-enables it on the form's own
 * thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace Zensaro.ExtensionMenuLib
{
    [Serializable]
    public class WinFormsExtensionMenu : ExtensionMenuBase
    {
        /// <summary>
        /// Optional; when it is null, no form is enabled or disabled.
        /// </summary>
        private Form _ParentWindow;

        public System.Windows.Forms.Form ParentWindow
        {
            get { return _ParentWindow; }
            set { _ParentWindow = value; }
        }

        /// <summary>
        /// Disabling blocks input to the form while a modal add-on is open; when enabling, the form
        /// is also brought to the front and activated.
        /// </summary>
        protected override void EnableParent(bool enable)
        {
            if (_ParentWindow != null)
            {
                _ParentWindow.Enabled = enable;
                if (enable)
                {
                    _ParentWindow.BringToFront();
                    _ParentWindow.Activate();
                }
            }
        }

        protected override void Run(IExternalMenuCommand extensionInterface)
        {
            // Subscribed before Run so that a ModalHandlerEvent raised during the run isn't
            // missed; Run receives the ShowModal value set by ExecuteCommand.
            extensionInterface.ModalHandlerEvent += new Action<string>(extension_ModalHandlerEvent);
            extensionInterface.Run(ShowModal);
        }

        /// <summary>
        /// Raised from the add-on's thread. Invoke runs EnableParent on the form's thread, where
        /// Enabled may be changed, and blocks until it has finished.
        /// </summary>
        void extension_ModalHandlerEvent(string obj)
        {
            if (_ParentWindow != null)
            {
                _ParentWindow.Invoke((Action)(() =>
                {
                    EnableParent(true);
                }));
            }
        }

        /// <summary>
        /// Each call reads the files again and appends their entries to the menu; a host that calls
        /// it again clears the menu first.
        /// </summary>
        public void AddMenuItems(ToolStripMenuItem menu)
        {
            ReadConfigurationFiles();
            DecorateMenu(menu);
        }

        private void DecorateMenu(ToolStripMenuItem menu)
        {
            ToolStripMenuItem item;

            foreach (ExternalMenuCommandInfo emci in _externalMenuCommandInfoList)
            {
                item = new ToolStripMenuItem();
                item.Click += new EventHandler(toolsToolStripMenuItem_Click);
                item.Name = emci.Name;
                item.Text = emci.Name;
                item.ToolTipText = emci.ToolTipText;
                item.Tag = emci;

                if (!String.IsNullOrEmpty(emci.AssemblyFile) || emci.IsCommand)
                {
                    string fullAssemblyPath = String.Empty;
                    if (emci.IsCommand)
                    {
                        // Example: Command "tool.exe" with tool.exe in the entry's folder gets
                        // that program's icon. A command with arguments, such as "tool.exe -x",
                        // names no existing file, so cmd.exe's icon is used instead.
                        fullAssemblyPath = Path.Combine(emci.Path, emci.Command);
                        if (!File.Exists(fullAssemblyPath))
                        {
                            fullAssemblyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                        }
                    }
                    else
                    {
                        fullAssemblyPath = Path.Combine(emci.Path, emci.AssemblyFile);
                    }

                    if (File.Exists(fullAssemblyPath))
                    {
                        Icon ico = Icon.ExtractAssociatedIcon(fullAssemblyPath);
                        if (ico != null)
                        {
                            // The associated icon is drawn scaled into a square bitmap of IconSize
                            // pixels.
                            Bitmap bmp = new Bitmap(IconSize, IconSize);
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                g.DrawIcon(ico, new Rectangle(0, 0, IconSize, IconSize));
                            }
                            item.Image = bmp;
                        }
                    }
                }
                menu.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Items not created by DecorateMenu, or without an entry in Tag, are ignored.
        /// </summary>
        void toolsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item == null)
            {
                return;
            }
            ExternalMenuCommandInfo command = item.Tag as ExternalMenuCommandInfo;
            if (command == null)
            {
                return;
            }
            ExecuteCommand(command);
        }
    }
}
