/*
 * Finds extension menu entries in XML configuration files and runs the one a user picks.
 * ReadConfigurationFiles collects entries, filters them by AppTag and sorts them into
 * _externalMenuCommandInfoList, which a derived UI class turns into menu items; a click then goes
 * to ExecuteCommand. Command entries run through cmd on a BackgroundWorker, and each output line
 * is raised as StatusMessage. Assembly entries are created in a new AppDomain and handed, on a new
 * STA thread, to the derived class's Run. CommandEnvironment reaches both paths, as appended
 * arguments or as an add-on property, and derived classes react to modal runs through
 * EnableParent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Remoting.Lifetime;

namespace Zensaro.ExtensionMenuLib
{
    /// <summary>
    /// Base for host-specific menus. It derives from MarshalByRefObject so that add-ons in another
    /// AppDomain can call back into it through a proxy, using the event handlers hooked in
    /// RunAssembly.
    /// </summary>
    [Serializable]
    public abstract class ExtensionMenuBase : MarshalByRefObject
    {
        #region ExtensionMenu
        /// <summary>
        /// Filled by ReadConfigurationFiles, which clears it first, so each read lists every entry
        /// once.
        /// </summary>
        protected List<ExternalMenuCommandInfo> _externalMenuCommandInfoList = new List<ExternalMenuCommandInfo>();

        private string _menuConfigurationFileSearchPattern = "*.menu-extension.config";

        /// <summary>
        /// Edge length in pixels of the square bitmaps that derived classes draw entry icons into.
        /// </summary>
        public int IconSize = 16;

        /// <summary>
        /// Raised from worker and add-on threads as well as from the caller's thread, so handlers
        /// must marshal to their own UI thread.
        /// </summary>
        public event Action<string> StatusMessage = delegate { };

        /// <summary>
        /// Raised at the start of ExecuteCommand, before CommandEnvironment is read, so a handler
        /// that updates CommandEnvironment affects the current run.
        /// </summary>
        public event Action UpdateEnviroment = delegate { };

        /// <summary>
        /// Receives failures from ExecuteCommand, from a finished command worker and from add-ons.
        /// </summary>
        public event Action<Exception> ClickHandlerError = delegate { };

        /// <summary>
        /// Lock taken by FireStatusMessage and FireClickHandlerError, so handlers of those two
        /// events never run at the same time; FireUpdateEnviroment doesn't take it.
        /// </summary>
        object SyncFireObj = new object();

        protected void FireStatusMessage(string message)
        {
            lock (SyncFireObj)
            {
                StatusMessage(message);
            }
        }

        protected void FireUpdateEnviroment()
        {
            UpdateEnviroment();
        }

        protected void FireClickHandlerError(Exception ex)
        {
            lock (SyncFireObj)
            {
                ClickHandlerError(ex);
            }
        }

        /// <summary>
        /// Extends the remoting lease of this object.
        /// </summary>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // The remoting lease controls how long a proxy held by the add-on domain stays valid.
            // Its times can be changed only while the lease is still in the Initial state, hence
            // the check. 100000 minutes is about 69 days.
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromMinutes(100000);
                lease.SponsorshipTimeout = TimeSpan.FromMinutes(100000);
                lease.RenewOnCallTime = TimeSpan.FromMinutes(100000);
            }
            return lease;
        }

        /// <summary>
        /// When set, only this folder is searched, and it must exist or GetSearchFolders throws
        /// DirectoryNotFoundException.
        /// </summary>
        public string ExternalCommandSearchFolderOverride { get; set; }
        /// <summary>
        /// Pattern passed to Directory.GetFiles for each search folder; the default matches names
        /// such as tools.menu-extension.config. A null or empty value is refused here at assignment
        /// rather than later at read time.
        /// </summary>
        public String MenuConfigurationFileSearchPattern
        {
            get
            {
                return _menuConfigurationFileSearchPattern;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ExtensionMenuException("MenuConfigurationFileSearchPattern cannot be null or empty");
                }
                _menuConfigurationFileSearchPattern = value;
            }
        }

        /// <summary>
        /// Should the MenuItem's extension execute as a modal dialog
        /// </summary>
        public bool ShowModal { get; set; }

        /// <summary>
        /// When empty, every configuration file is used. Otherwise a file is used only if it has no
        /// appTags or its appTags include this value, compared case-insensitively.
        /// </summary>
        public string AppTag { get; set; }

        /// <summary>
        /// Key/value pairs passed to each run: PrepareCommand appends them as arguments to
        /// commands, and RunAssembly assigns them to add-ons. Null means nothing is passed.
        /// </summary>
        public Dictionary<String, String> CommandEnvironment { get; set; }

        /// <summary>
        /// Called with false before a modal add-on runs and with true before a modeless one; the
        /// base implementation does nothing.
        /// </summary>
        protected virtual void EnableParent(Boolean enable)
        {
        }

        #region Read Configuration
        /// <summary>
        /// Items of the file being processed, set by ReadConfigurationFiles just before it calls
        /// ReadConfigurationFile.
        /// </summary>
        IEnumerable<ExtensionMenuItemsMenuItem> CurrentFileMenuItems { get; set; }

        /// <summary>
        /// Must run before a derived class builds its menu. A configuration file that can't be read
        /// or deserialized throws out of this method, leaving the entries added so far unsorted.
        /// </summary>
        protected void ReadConfigurationFiles()
        {
            string[] folders = GetSearchFolders();

            _externalMenuCommandInfoList.Clear();
            foreach (string folder in folders)
            {
                string[] files = Directory.GetFiles(folder, MenuConfigurationFileSearchPattern);
                foreach (string file in files)
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(ExtensionMenuItems));
                        // The file's root element must match ExtensionMenuItems, or Deserialize
                        // throws.
                        ExtensionMenuItems emi = (ExtensionMenuItems)xs.Deserialize(reader);
                        // Set per file for ReadConfigurationFile to read. A file without any
                        // MenuItem element gives an empty list.
                        CurrentFileMenuItems = emi.MenuItem ?? new ExtensionMenuItemsMenuItem[0];
                        ReadConfigurationFile(emi.appTags, folder);
                    }
                }
            }
            // Uses ExternalMenuCommandInfo.CompareTo, so entries from all folders end up ordered
            // by name.
            _externalMenuCommandInfoList.Sort();
        }

        /// <summary>
        /// Adds the current file's entries that pass the AppTag filter and whose referenced file
        /// exists in folder.
        /// </summary>
        private void ReadConfigurationFile(String extensionMenuConfigAppTags, string folder)
        {
            if (!String.IsNullOrEmpty(AppTag))
            {
                String[] appTags = GetAppTags(extensionMenuConfigAppTags);
                bool process = false;
                // A file with no appTags applies to every application.
                if (appTags == null || appTags.Length == 0)
                {
                    process = true;
                }
                else
                {
                    foreach (string tag in appTags)
                    {
                        // Example: appTags "editor viewer" splits into two tags, and an AppTag of
                        // "VIEWER" matches the second one.
                        if (tag.Equals(AppTag, StringComparison.CurrentCultureIgnoreCase))
                        {
                            process = true;
                            break;
                        }
                    }
                }

                if (!process)
                {
                    return;
                }
            }

            ExternalMenuCommandInfo extCmd = null;
            foreach (ExtensionMenuItemsMenuItem item in CurrentFileMenuItems)
            {
                extCmd = null;
                if (!String.IsNullOrEmpty(item.command))
                {
                    extCmd = new ExternalMenuCommandInfo(item.name, item.toolTipText, item.command);
                    extCmd.Path = folder;
                    // ShowModal is false only when assemblyType is given and showModal is present
                    // but not "true" in any casing. A missing showModal, or a command entry with
                    // no assemblyType, gives true. Example: assemblyType "A.B" with showModal
                    // "False" gives false.
                    extCmd.ShowModal = (!String.IsNullOrEmpty(item.assemblyType) && !String.IsNullOrEmpty(item.showModal) && !item.showModal.ToLower().Equals("true")) ? false : true;

                    // programFile is used as a search pattern in folder, and the command is listed
                    // only if something matches. Without programFile, the command is always
                    // listed.
                    if (!String.IsNullOrEmpty(item.programFile))
                    {
                        string[] programFiles = Directory.GetFiles(folder, item.programFile);
                        if (programFiles != null && programFiles.Length > 0)
                        {
                            _externalMenuCommandInfoList.Add(extCmd);
                        }
                    }
                    else
                    {
                        _externalMenuCommandInfoList.Add(extCmd);
                    }
                }
                else
                {
                    // Any entry without a command is treated as an assembly entry and must name
                    // assemblyFile, because GetFiles throws on a null pattern.
                    extCmd = new ExternalMenuCommandInfo(item.name, item.toolTipText, item.assemblyFile, item.assemblyType);
                    extCmd.Path = folder;
                    extCmd.ShowModal = (!String.IsNullOrEmpty(item.assemblyType) && !String.IsNullOrEmpty(item.showModal) && !item.showModal.ToLower().Equals("true")) ? false : true;

                    // The entry is listed only when its assembly file is present in its folder.
                    string[] assemblyFiles = Directory.GetFiles(folder, item.assemblyFile);
                    if (assemblyFiles != null && assemblyFiles.Length > 0)
                    {
                        _externalMenuCommandInfoList.Add(extCmd);
                    }
                }
            }
        }

        /// <summary>
        /// Splits on single spaces; an empty or null attribute yields null, which the caller treats
        /// as having no tags.
        /// </summary>
        private String[] GetAppTags(String appTag)
        {
            if (String.IsNullOrEmpty(appTag))
            {
                return null;
            }

            return appTag.Split(' ');
        }

        /// <summary>
        /// Without an override, each direct subfolder of Zensaro\Tools under every Program Files
        /// folder is searched, not deeper ones. An override must exist and is searched alone.
        /// </summary>
        private string[] GetSearchFolders()
        {
            List<string> folders = new List<string>();
            string[] progFileDirs = GetProgramFilesFolders();
            if (String.IsNullOrEmpty(ExternalCommandSearchFolderOverride))
            {
                for (int i = 0; i < progFileDirs.Length; i++)
                {
                    // Example: C:\Program Files is combined with the fixed Tools path, and each
                    // direct subfolder of the result is then searched for configuration files.
                    string p = Path.Combine(progFileDirs[i], @"Zensaro\Tools");

                    if (Directory.Exists(p))
                    {
                        string[] dirs = Directory.GetDirectories(p);
                        foreach (string dir in dirs)
                        {
                            folders.Add(dir);
                        }
                    }
                }
            }
            else
            {
                if (!Directory.Exists(ExternalCommandSearchFolderOverride))
                {
                    throw new DirectoryNotFoundException("ExternalCommandSearchFolderOverride property does not reference a existing folder");
                }
                folders.Add(ExternalCommandSearchFolderOverride);
            }
            return folders.ToArray();
        }

        /// <summary>
        /// Collects the folders named by three environment variables, skipping unset ones and any
        /// duplicates compared case-insensitively. Example: a 64-bit process on 64-bit Windows sees
        /// ProgramFiles and PROGRAMW6432 with the same path, so the result holds that path once
        /// plus the x86 folder.
        /// </summary>
        static String[] GetProgramFilesFolders()
        {
            List<String> folders = new List<string>();

            string[] progFileLocations = {   "ProgramFiles", 
                                             "ProgramFiles(x86)", 
                                             "PROGRAMW6432" };
            foreach (string progFileLocation in progFileLocations)
            {
                string progFileLocationValue = Environment.GetEnvironmentVariable(progFileLocation);

                if (!String.IsNullOrEmpty(progFileLocationValue))
                {
                    bool skip = false;
                    foreach (string prog in folders)
                    {
                        if (prog.Equals(progFileLocationValue, StringComparison.InvariantCultureIgnoreCase))
                        {
                            skip = true;
                        }
                    }
                    if (!skip)
                        folders.Add(progFileLocationValue);
                }
            }

            return folders.ToArray();
        }

        private static String ProgramFilesx86
        {
            get
            {
                if ((8 == IntPtr.Size)
                    || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        private static String ProgramFilesW6432
        {
            get
            {
                if ((8 == IntPtr.Size)
                    || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROGRAMW6432")))
                    {
                        return Environment.GetEnvironmentVariable("PROGRAMW6432");
                    }
                }
                return null;
            }
        }
        #endregion

        #region Execute Command

        /// <summary>
        /// Appends each CommandEnvironment pair as --key "value", with double quotes stripped from
        /// the value. The result is rejected when the appended part alone reaches 8192 characters;
        /// the command's own length is not counted. Example: command tool.exe with the pair user =
        /// a"b gives tool.exe --user "ab".
        /// </summary>
        protected String PrepareCommand(String command)
        {
            StringBuilder sb = new StringBuilder();

            if (CommandEnvironment != null)
            {
                foreach (KeyValuePair<String, String> prop in CommandEnvironment)
                {
                    sb.AppendFormat(" --{0} \"{1}\"", prop.Key, (prop.Value ?? String.Empty).Replace("\"", String.Empty));
                }
            }

            int limit = 8192; // max command length on most systems
            if (sb.Length >= limit)
            {
                // The message reports the limit as 8, that is 8192 / 1024.
                throw new ExtensionMenuException(String.Format("the command line length more than {0}kb", (limit/1024)));
            }
            return command + sb.ToString();
        }

        /// <summary>
        /// DoWork handler. It runs on a pool thread and expects the two-element array of entry and
        /// prepared command that ExecuteCommand passes.
        /// </summary>
        protected void RunCommand(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            object[] array = e.Argument as object[];
            ExternalMenuCommandInfo emci = array[0] as ExternalMenuCommandInfo;
            string command = array[1] as string;
            RunCommand(emci, command);
        }

        /// <summary>
        /// Runs the command through cmd /c with standard output redirected and no window. Output is
        /// read line by line, and each line is raised as StatusMessage while the process runs.
        /// Standard error isn't redirected, so it never reaches StatusMessage. A non-zero exit code
        /// is reported as a status message, not as an error.
        /// </summary>
        private void RunCommand(ExternalMenuCommandInfo emci, string command)
        {
            string param = "/c " + command;
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("cmd", param);
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            if (!String.IsNullOrEmpty(emci.Path))
            {
                psi.WorkingDirectory = emci.Path;
            }

            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                process.StartInfo = psi;
                process.Start();

                // Reading to the end of output before WaitForExit keeps the child process from
                // blocking on a full output pipe.
                while (!process.StandardOutput.EndOfStream)
                {
                    FireStatusMessage(process.StandardOutput.ReadLine());
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    FireStatusMessage(String.Format("command '{0}' exit code: {1}", command, process.ExitCode));
                }
            }
        }

        /// <summary>
        /// Thread start routine for add-on runs; index 1 of the array holds the object created in
        /// the add-on domain. The events are hooked before Run is called, so messages raised during
        /// the run are forwarded.
        /// </summary>
        protected void RunAssembly(object parameters)
        {
            object[] array = parameters as object[];
            IExternalMenuCommand extensionObject = array[1] as IExternalMenuCommand;

            extensionObject.CommandEnvironment = this.CommandEnvironment;

            extensionObject.StatusMessage += new Action<string>(extension_StatusMessage);
            extensionObject.ClickHandlerError += new Action<Exception>(extension_ClickHandlerError);
            Run(extensionObject);
        }

        /// <summary>
        /// Forwards add-on events under the base's lock; the calls arrive through the add-on
        /// domain's proxy to this object.
        /// </summary>
        void extension_StatusMessage(string obj)
        {
            FireStatusMessage(obj);
        }

        void extension_ClickHandlerError(Exception ex)
        {
            FireClickHandlerError(ex);
        }

        /// <summary>
        /// Called on the STA thread started by ExecuteCommand; implementations start the add-on and
        /// may read ShowModal.
        /// </summary>
        protected abstract void Run(IExternalMenuCommand externalInterface);

        /// <summary>
        /// Entry point for a clicked item. Exceptions thrown before the worker or thread starts go
        /// to ClickHandlerError instead of back to the caller.
        /// </summary>
        protected void ExecuteCommand(ExternalMenuCommandInfo emci)
        {
            AppDomain extensionDomain = null;
            try
            {
                FireUpdateEnviroment();
                if (emci.IsCommand)
                {
                    // Throws when the arguments are too long, in which case no worker is created.
                    string command = PrepareCommand(emci.Command);
                    // Exceptions thrown in RunCommand end the worker and are passed to
                    // ClickHandlerError when it completes.
                    System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                    worker.DoWork += new System.ComponentModel.DoWorkEventHandler(RunCommand);
                    // RunWorkerCompleted receives any exception thrown in DoWork through
                    // args.Error.
                    worker.RunWorkerCompleted += (s, args) => { if (args.Error != null) FireClickHandlerError(args.Error); };
                    worker.RunWorkerAsync(new object[] { emci, command });
                }
                else
                {
                    String fullAssemblyPath = Path.Combine(emci.Path, emci.AssemblyFile);

                    // Setup the AppDomain to hold the External DLL
                    AppDomainSetup setup = new AppDomainSetup();
                    // The new domain shares this application's base folder and configuration file,
                    // so library types resolve the same way there.
                    setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                    setup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                    // Shadow copying loads the add-on from a cached copy of the files in
                    // emci.Path, so the original files stay replaceable while it is loaded.
                    setup.ShadowCopyFiles = "true";
                    setup.ShadowCopyDirectories = emci.Path;

                    setup.ApplicationName = "ExtensionMenuApplication";

                    System.Security.Policy.Evidence evidence = new System.Security.Policy.Evidence(AppDomain.CurrentDomain.Evidence);

                    extensionDomain = AppDomain.CreateDomain("ExtensionMenuDomain", evidence, setup);

                    // Create an instance of the add-on class in the new AppDomain.
                    object extensionObjectAsObject = extensionDomain.CreateInstanceFromAndUnwrap(fullAssemblyPath, emci.AssemblyType);
                    if (extensionObjectAsObject == null)
                    {
                        throw new ExtensionMenuException(String.Format("Specified type is missing from the assembly - {0} is missing from {1}", emci.AssemblyType, fullAssemblyPath));
                    }

                    // The type must implement IExternalMenuCommand; otherwise the exception below
                    // leads the catch block to unload the domain.
                    IExternalMenuCommand extensionObject = extensionObjectAsObject as IExternalMenuCommand;
                    if (extensionObject == null)
                    {
                        throw new ExtensionMenuException(String.Format("Specified type '{0}' does not implement the expected interface '{1}'", emci.AssemblyType, typeof(IExternalMenuCommand)));
                    }

                    // Stored on this instance for Run to read; each run overwrites the previous
                    // value.
                    ShowModal = emci.ShowModal;
                    EnableParent(!ShowModal);

                    System.Threading.Thread thread = new System.Threading.Thread(RunAssembly);
                    // STA is required for the add-on to show WinForms or WPF windows on this
                    // thread.
                    thread.SetApartmentState(System.Threading.ApartmentState.STA);
                    // The array order matches what RunAssembly reads: the entry first, the add-on
                    // object second.
                    thread.Start(new object[] { emci, extensionObjectAsObject });
                }
            }
            catch (Exception ex)
            {
                // Only failures that happen before the worker or thread starts arrive here, so the
                // add-on domain, if one was made, is no longer needed.
                FireClickHandlerError(ex);
                if (extensionDomain != null)
                {
                    AppDomain.Unload(extensionDomain);
                }
            }
        }
        #endregion
        #endregion
    }
}
