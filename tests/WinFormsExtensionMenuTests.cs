/*
 * Builds tool folders and config files under a temporary folder, fills a fresh Tools item through
 * AddMenuItems, and clicks entries by name as a host would. Status messages and errors from the
 * menu go into locked lists because they can arrive on other threads, and WaitFor pumps the form's
 * messages until an expected count or state shows up. The constructor creates the form handle and
 * sets the override folder and an empty environment before any test fills the menu. Dispose
 * removes both the form and the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Zensaro.ExtensionMenuLib.Tests
{
    /// <summary>
    /// Drives WinFormsExtensionMenu as a host does: tool folders and config files in a temporary
    /// folder, AddMenuItems into a Tools item, then a click on an entry.
    /// </summary>
    public class WinFormsExtensionMenuTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid gives each test instance its own folder, so config files from one test
        /// never show up in another.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "menu-tests-" + Guid.NewGuid().ToString("N"));
        readonly Form _form = new Form();
        readonly WinFormsExtensionMenu _menu = new WinFormsExtensionMenu();
        readonly List<string> _messages = new List<string>();
        readonly List<Exception> _errors = new List<Exception>();

        public WinFormsExtensionMenuTests()
        {
            Directory.CreateDirectory(_root);
            // The modal handler invokes onto the form's thread, which needs the handle.
            IntPtr handle = _form.Handle;
            _menu.ParentWindow = _form;
            _menu.ExternalCommandSearchFolderOverride = _root;
            // Starts empty so tests can add keys directly or from UpdateEnviroment handlers; a
            // null environment is never exercised.
            _menu.CommandEnvironment = new Dictionary<string, string>();
            // Both handlers and the readers Messages() and Errors() lock the same list, since
            // commands report from worker and add-on threads.
            _menu.StatusMessage += message => { lock (_messages) _messages.Add(message); };
            _menu.ClickHandlerError += error => { lock (_errors) _errors.Add(error); };
        }

        public void Dispose()
        {
            _form.Dispose();
            // Recursive delete also removes nested tool folders and the copied addon.dll.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// A null appTags omits the attribute, and no items gives an empty root; for example
        /// appTags "viewer" with Item("A", "command=\"echo\"") writes &lt;ExtensionMenuItems
        /// appTags="viewer"&gt;&lt;MenuItem name="A" command="echo"
        /// /&gt;&lt;/ExtensionMenuItems&gt;.
        /// </summary>
        static void WriteConfig(string folder, string fileName, string appTags, params string[] items)
        {
            Directory.CreateDirectory(folder);
            string tags = appTags == null ? "" : String.Format(" appTags=\"{0}\"", appTags);
            File.WriteAllText(Path.Combine(folder, fileName),
                String.Format("<ExtensionMenuItems{0}>{1}</ExtensionMenuItems>", tags, String.Concat(items)));
        }

        static string Item(string name, string attributes)
        {
            return String.Format("<MenuItem name=\"{0}\" {1} />", name, attributes);
        }

        /// <summary>
        /// Always names addon.dll, so an entry built this way only loads after CopyAddOnAssembly
        /// has put that file in the root folder.
        /// </summary>
        static string AddOn(Type type)
        {
            return String.Format("assemblyFile=\"addon.dll\" assemblyType=\"{0}\"", type.FullName);
        }

        void CopyAddOnAssembly()
        {
            // Copies this test assembly itself, so addon.dll contains EchoAddOn and
            // NotAMenuCommand; File.Copy throws if the file already exists, so each test calls
            // this once.
            File.Copy(typeof(EchoAddOn).Assembly.Location, Path.Combine(_root, "addon.dll"));
        }

        ToolStripMenuItem Fill()
        {
            // A new Tools item on every call, so each fill rereads the config files and sees any
            // change to settings made since the last one.
            ToolStripMenuItem tools = new ToolStripMenuItem("Tools");
            _menu.AddMenuItems(tools);
            return tools;
        }

        static string[] Names(ToolStripMenuItem tools)
        {
            return tools.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
        }

        void Click(string name)
        {
            // The lookup is by item Name, so the menu must set each entry's Name to its config
            // name; an unknown name gives null and a NullReferenceException.
            Fill().DropDownItems[name].PerformClick();
        }

        string[] Messages()
        {
            lock (_messages) return _messages.ToArray();
        }

        Exception[] Errors()
        {
            lock (_errors) return _errors.ToArray();
        }

        /// <summary>
        /// Pumps the form's messages, as the host's loop would, until done or ten seconds pass.
        /// </summary>
        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < end)
            {
                // DoEvents runs the calls that workers post back to the form's thread, such as
                // re-enabling the parent after a modal add-on.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // Checked once more after the loop, so a ten-second timeout fails the test instead of
            // passing silently.
            Assert.True(done());
        }

        [Fact]
        public void ReadsEveryConfigFileOnceSortedByName()
        {
            // Items are returned in name order across files: file order would give Merge, Zip,
            // Build, but the expected list is Build, Merge, Zip.
            WriteConfig(_root, "b.menu-extension.config", null, Item("Zip", "command=\"echo\""), Item("Build", "command=\"echo\""));
            WriteConfig(_root, "a.menu-extension.config", null, Item("Merge", "command=\"echo\""));
            // Doesn't match the default search pattern, so it is never parsed as a menu file.
            File.WriteAllText(Path.Combine(_root, "other.config"), "not a menu");
            // An empty file adds nothing and causes no error.
            WriteConfig(_root, "c.menu-extension.config", null);

            Assert.Equal(new[] { "Build", "Merge", "Zip" }, Names(Fill()));
            // A host that fills a cleared menu again gets each entry once.
            Assert.Equal(new[] { "Build", "Merge", "Zip" }, Names(Fill()));
        }

        [Fact]
        public void MenuItemCarriesEntryTooltipAndIconAtIconSize()
        {
            CopyAddOnAssembly();
            File.WriteAllText(Path.Combine(_root, "tool.sh"), "echo tool");
            WriteConfig(_root, "a.menu-extension.config", null,
                Item("Echo", "toolTipText=\"Says hello\" " + AddOn(typeof(EchoAddOn))),
                Item("Tool", "toolTipText=\"Runs the tool\" command=\"tool.sh\""));
            // Both the add-on entry and the command entry get a 24 by 24 image.
            _menu.IconSize = 24;

            ToolStripItemCollection items = Fill().DropDownItems;

            ToolStripItem echo = items["Echo"];
            Assert.Equal("Says hello", echo.ToolTipText);
            ExternalMenuCommandInfo info = Assert.IsType<ExternalMenuCommandInfo>(echo.Tag);
            Assert.Equal(typeof(EchoAddOn).FullName, info.AssemblyType);
            // Path is the tool folder that holds the config file, which is also where addon.dll is
            // loaded from.
            Assert.Equal(_root, info.Path);
            Assert.Equal(new Size(24, 24), echo.Image.Size);
            Assert.Equal("Runs the tool", items["Tool"].ToolTipText);
            Assert.Equal(new Size(24, 24), items["Tool"].Image.Size);
        }

        [Fact]
        public void CommandRunsInToolFolderWithEnvironmentAsStatusMessages()
        {
            File.WriteAllText(Path.Combine(_root, "note.txt"), "from the tool folder\n");
            WriteConfig(_root, "a.menu-extension.config", null, Item("Note", "command=\"cat note.txt; echo\""));
            // The environment is appended to the command as "--key value" with quotes stripped, so
            // "a\"b" turns into ab and the command becomes cat note.txt; echo --mode ab.
            _menu.UpdateEnviroment += () => _menu.CommandEnvironment["mode"] = "a\"b";

            Click("Note");

            // Each output line is one status message: the cat line first, then the echoed
            // arguments.
            WaitFor(() => Messages().Length == 2);
            Assert.Equal(new[] { "from the tool folder", "--mode ab" }, Messages());
            Assert.Empty(Errors());
        }

        [Fact]
        public void CommandExitCodeAndOverlongEnvironmentAreReported()
        {
            WriteConfig(_root, "a.menu-extension.config", null, Item("Fail", "command=\"exit 4\""));

            Click("Fail");
            WaitFor(() => Messages().Length == 1);
            // A nonzero exit code is reported as a status message, not through ClickHandlerError.
            Assert.Equal("command 'exit 4' exit code: 4", Messages()[0]);
            Assert.Empty(Errors());

            // 8192 characters push the command line past the limit; the error arrives before the
            // click returns, so no WaitFor is needed.
            _menu.CommandEnvironment["long"] = new string('x', 8192);
            Click("Fail");
            Assert.Equal("the command line length more than 8kb", Assert.Single(Errors()).Message);
        }

        [Fact]
        public void AddOnRunsInItsOwnDomainWhileParentIsDisabled()
        {
            CopyAddOnAssembly();
            WriteConfig(_root, "a.menu-extension.config", null, Item("Echo", AddOn(typeof(EchoAddOn))));
            // Handlers run at click time, before the add-on is given its environment, so user=ann
            // reaches it.
            _menu.UpdateEnviroment += () => _menu.CommandEnvironment["user"] = "ann";

            Click("Echo");

            // The parent is disabled as soon as the click returns and is enabled again only after
            // the add-on's ModalHandlerEvent is handled, which needs the message pump.
            Assert.False(_form.Enabled);
            WaitFor(() => _form.Enabled);
            Assert.Equal(new[] { "ExtensionMenuDomain modal=True user=ann" }, Messages());
            Assert.Empty(Errors());
        }

        [Fact]
        public void AddOnIsModalUnlessShowModalSaysOtherThanTrue()
        {
            CopyAddOnAssembly();
            // showModal is compared without regard to case: "TRUE" is modal, while "no" (or
            // anything else that isn't true) is not.
            WriteConfig(_root, "a.menu-extension.config", null,
                Item("Loud", AddOn(typeof(EchoAddOn)) + " showModal=\"TRUE\""),
                Item("Quiet", AddOn(typeof(EchoAddOn)) + " showModal=\"no\""));

            Click("Quiet");
            // A non-modal add-on leaves the form enabled, yet its message still arrives
            // asynchronously.
            Assert.True(_form.Enabled);
            WaitFor(() => Messages().Length == 1);
            Assert.Contains("modal=False", Messages()[0]);

            Click("Loud");
            Assert.False(_form.Enabled);
            WaitFor(() => _form.Enabled);
            Assert.Contains("modal=True", Messages()[1]);
        }

        [Fact]
        public void AddOnFailuresReachClickHandlerError()
        {
            CopyAddOnAssembly();
            WriteConfig(_root, "a.menu-extension.config", null,
                Item("Missing", "assemblyFile=\"addon.dll\" assemblyType=\"No.Such.Type\""),
                Item("Plain", AddOn(typeof(NotAMenuCommand))),
                Item("Failing", AddOn(typeof(EchoAddOn))));

            Click("Missing");
            Click("Plain");
            // A missing type and a type without the interface both fail while loading, before the
            // parent would be disabled.
            Assert.Equal(2, Errors().Length);
            Assert.Contains("does not implement the expected interface", Errors()[1].Message);
            Assert.True(_form.Enabled);

            // Makes EchoAddOn raise ClickHandlerError from its own domain; the error reaches the
            // host asynchronously.
            _menu.CommandEnvironment["fail"] = "broken";
            Click("Failing");
            WaitFor(() => Errors().Length == 3);
            Assert.Equal("broken", Errors()[2].Message);
        }

        [Fact]
        public void AppTagsChooseTheFilesForTheHost()
        {
            // appTags holds space-separated tags; a file without appTags is shown for any host,
            // and with no AppTag set every file is shown.
            WriteConfig(_root, "editor.menu-extension.config", "viewer editor", Item("ForEditor", "command=\"echo\""));
            WriteConfig(_root, "viewer.menu-extension.config", "viewer", Item("ForViewer", "command=\"echo\""));
            WriteConfig(_root, "any.menu-extension.config", null, Item("ForAny", "command=\"echo\""));

            Assert.Equal(new[] { "ForAny", "ForEditor", "ForViewer" }, Names(Fill()));
            // "Editor" matches the tag "editor", so tag matching ignores case, and viewer-only
            // files drop out.
            _menu.AppTag = "Editor";
            Assert.Equal(new[] { "ForAny", "ForEditor" }, Names(Fill()));
        }

        [Fact]
        public void EntriesNeedTheirProgramOrAssemblyFile()
        {
            // An empty file is enough: programFile is a pattern matched against the tool folder's
            // files.
            File.WriteAllText(Path.Combine(_root, "tool.exe"), "");
            WriteConfig(_root, "a.menu-extension.config", null,
                Item("Found", "command=\"echo\" programFile=\"*.exe\""),
                Item("NotFound", "command=\"echo\" programFile=\"*.bat\""),
                Item("NoAssembly", "assemblyFile=\"gone.dll\" assemblyType=\"Gone\""),
                Item("Plain", "command=\"echo\""));

            // An entry whose programFile pattern matches nothing, or whose assemblyFile is
            // missing, is left out of the menu.
            Assert.Equal(new[] { "Found", "Plain" }, Names(Fill()));
        }

        [Fact]
        public void SearchTakesEachToolFolderUnderProgramFilesOrAnExistingOverride()
        {
            // Without an override the search goes to %ProgramFiles%\Zensaro\Tools and reads only
            // its direct subfolders, so Top and Deeper are not found.
            string programFiles = Path.Combine(_root, "Program Files");
            string tools = Path.Combine(programFiles, "Zensaro", "Tools");
            WriteConfig(Path.Combine(tools, "one"), "a.menu-extension.config", null, Item("One", "command=\"echo\""));
            WriteConfig(Path.Combine(tools, "two"), "a.menu-extension.config", null, Item("Two", "command=\"echo\""));
            WriteConfig(Path.Combine(tools, "two", "deeper"), "a.menu-extension.config", null, Item("Deeper", "command=\"echo\""));
            WriteConfig(tools, "a.menu-extension.config", null, Item("Top", "command=\"echo\""));
            // The variable is process-wide, so it is restored in finally even when the assertion
            // fails.
            string saved = Environment.GetEnvironmentVariable("ProgramFiles");
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            try
            {
                _menu.ExternalCommandSearchFolderOverride = null;
                Assert.Equal(new[] { "One", "Two" }, Names(Fill()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", saved);
            }

            _menu.ExternalCommandSearchFolderOverride = Path.Combine(_root, "gone");
            // An override folder that doesn't exist makes AddMenuItems throw rather than return an
            // empty menu.
            Assert.Throws<DirectoryNotFoundException>(() => Fill());
        }

        [Fact]
        public void SearchPatternChoosesTheConfigFiles()
        {
            WriteConfig(_root, "a.menu-extension.config", null, Item("Default", "command=\"echo\""));
            WriteConfig(_root, "b.tools.xml", null, Item("Custom", "command=\"echo\""));

            // The pattern replaces the default, so the .menu-extension.config file is no longer
            // read.
            _menu.MenuConfigurationFileSearchPattern = "*.tools.xml";
            Assert.Equal(new[] { "Custom" }, Names(Fill()));
            // Setting an empty pattern is rejected with an ApplicationException or a subclass of
            // it.
            Assert.ThrowsAny<ApplicationException>(() => _menu.MenuConfigurationFileSearchPattern = "");
        }
    }
}
