/*
 * Supplies the shared pieces of the extension menu: the entry record built from configuration, a
 * bindable menu item that runs its entry through a supplied callback, a delegate-backed ICommand,
 * and native calls that change a WPF window's title-bar buttons. ExternalMenuCommandInfo carries
 * an entry's data and sorts by name. MenuItemViewModel wraps one entry and routes RunCommand
 * through a RelayCommand to the callback given at construction. SysAPI works on the window's
 * native handle, so the window must already have one.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace Zensaro.ExtensionMenuLib
{
    #region configured
    #region Exceptions

    /// <summary>
    /// Thrown by the library for invalid settings, over-long command arguments and add-on types
    /// that can't be created or used. It is internal, so callers outside the assembly can only
    /// catch it as ApplicationException or Exception.
    /// </summary>
    class ExtensionMenuException : ApplicationException
    {
        public ExtensionMenuException(string message)
            : base(message)
        {
        }

        public ExtensionMenuException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    #endregion

    #region ExternalMenuCommandClasses

    /// <summary>
    /// One menu entry read from a configuration file. An entry is either a shell command (Command
    /// set, through the three-argument constructor) or an add-on type in an assembly (AssemblyFile
    /// and AssemblyType set, through the four-argument constructor), and IsCommand tells the two
    /// apart.
    /// </summary>
    [Serializable]
    public class ExternalMenuCommandInfo : IComparable<ExternalMenuCommandInfo>
    {
        /// <summary>
        /// Name of the menu
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Command line passed to cmd /c; empty for assembly entries.
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// File name relative to Path, naming the assembly loaded into the add-on domain.
        /// </summary>
        public string AssemblyFile { get; set; }

        /// <summary>
        /// Type name created in the add-on domain; it must implement IExternalMenuCommand.
        /// </summary>
        public string AssemblyType { get; set; }

        public string ToolTipText { get; set; }

        /// <summary>
        /// Folder the entry was found in; it is the working directory for commands and the base for
        /// AssemblyFile and icon lookup.
        /// </summary>
        public string Path { get; set; }

        public ExternalMenuCommandInfo(string name, string toolTipText, string command)
        {
            Name = name;
            ToolTipText = toolTipText;
            Command = command;
        }

        public ExternalMenuCommandInfo(string name, string toolTipText, string assemblyFile, string assemblyType)
        {
            Name = name;
            ToolTipText = toolTipText;
            AssemblyFile = assemblyFile;
            AssemblyType = assemblyType;
        }

        /// <summary>
        /// Flag to define to show in modal
        /// </summary>
        public Boolean ShowModal { get; set; }

        /// <summary>
        /// Flag to indicate that this is a command
        /// </summary>
        public Boolean IsCommand
        {
            // Assembly entries built by the four-argument constructor leave Command null, so they
            // report false.
            get { return !String.IsNullOrEmpty(Command); }
        }

        #region IComparable<ExternalMenuCommandInfo> Members

        /// <summary>
        /// Orders entries by Name with String.CompareTo, which is culture-sensitive; List.Sort in
        /// ExtensionMenuBase uses this, so menus come out alphabetical. A null Name on this
        /// instance throws NullReferenceException.
        /// </summary>
        public int CompareTo(ExternalMenuCommandInfo other)
        {
            return Name.CompareTo(other.Name);
        }

        #endregion
    }
    #endregion

    #region MenuItemViewModel
    /// <summary>
    /// Bindable view model for one menu entry. Because it derives from MarshalByRefObject, it is
    /// passed by reference rather than copied across AppDomain boundaries.
    /// </summary>
    [Serializable]
    public class MenuItemViewModel : MarshalByRefObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Execute command for MenuItemViewModel
        /// </summary>
        /// <param name="command"></param>
        internal delegate void ExecuteCommandDelegate(ExternalMenuCommandInfo command);
        RelayCommand _runCommand;
        string _name;
        string _toolTipText;
        object _Icon;

        /// <summary>
        /// The command ignores its parameter and reads CommandInfo at execution time, not at
        /// construction, so CommandInfo may be assigned after this constructor runs. CanExecute
        /// always returns true.
        /// </summary>
        internal MenuItemViewModel(ExecuteCommandDelegate del)
        {
            RunCommand = new RelayCommand(param => del(CommandInfo), param => { return true; });
        }

        public RelayCommand RunCommand
        {
            get
            {
                return _runCommand;
            }
            set
            {
                _runCommand = value;
                this.OnPropertyChanged("RunCommand");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                this.OnPropertyChanged("Name");
            }
        }

        public string ToolTipText
        {
            get
            {
                return _toolTipText;
            }
            set
            {
                _toolTipText = value;
                this.OnPropertyChanged("ToolTipText");
            }
        }

        public object Icon
        {
            get
            {
                return _Icon;
            }
            set
            {
                _Icon = value;
                this.OnPropertyChanged("Icon");
            }
        }
        /// <summary>
        /// Entry handed to the callback when RunCommand executes; it raises no change notification.
        /// If it is still null at that point, the callback receives null.
        /// </summary>
        public ExternalMenuCommandInfo CommandInfo { get; set; }
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Starts with an empty handler, so raising the event never depends on there being a
        /// subscriber.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Looks the name up through TypeDescriptor. An unknown name throws only when
        /// ThrowOnInvalidPropertyName is true; otherwise the message is built and nothing else
        /// happens.
        /// </summary>
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object. 
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
            }
        }

        /// <summary>
        /// Defaults to false, and only a derived class can set it.
        /// </summary>
        protected bool ThrowOnInvalidPropertyName { get; set; }

        /// <summary>
        /// Every setter calls this with its own property name, which is checked before the event is
        /// raised. The handler is copied to a local first, so a single consistent delegate is
        /// invoked even if subscribers change in the meantime.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            VerifyPropertyName(propertyName);

            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion
    }
    #endregion

    #region RelayCommand

    /// <summary>
    /// ICommand backed by delegates; a null canExecute means the command is always enabled.
    /// </summary>
    [Serializable]
    public class RelayCommand : ICommand
    {
        public RelayCommand(Action<object> execute) : this(execute, null) { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null) throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate this returns true for any parameter; otherwise the predicate
            // decides.
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own input events and nothing in this class raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
    #endregion

    #region SysAPI
    /// <summary>
    /// Changes the title-bar buttons of a WPF window through User32. Each method takes the native
    /// handle from WindowInteropHelper, which is zero until the window's source is created, so call
    /// these only after the window is shown or after SourceInitialized.
    /// </summary>
    public static class SysAPI
    {
        /// <summary>
        /// Flags for EnableMenuItem: disabled and grayed are combined with OR to turn an item off,
        /// and enabled (zero) turns it back on.
        /// </summary>
        const int MF_ENABLED = 0x00000000;
        const int MF_GRAYED = 0x00000001;
        const int MF_DISABLED = 0x00000002;

        [DllImport("User32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("User32")]
        private static extern int GetMenuItemCount(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr menu, int ideEnableItem, int enable);

        [DllImport("User32")]
        private static extern int SetWindowLong(
                     IntPtr hwnd,
                     int index,
                     int value);

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X,
        int Y, int cx, int cy, int uFlags);

        /// <summary>
        /// Works on the window's system menu rather than on its style bits. Passing false to
        /// GetSystemMenu returns the current menu for changing instead of resetting it. Unlike the
        /// other two methods, this one is not an extension method.
        /// </summary>
        public static void DisableCloseButton(Window window, bool isDisable)
        {
            IntPtr hMenu = GetSystemMenu(new WindowInteropHelper(window).Handle, false);
            int n = GetMenuItemCount(hMenu);
            if (isDisable)
            {
                // The item is identified by the command identifier 0xF060, because no by-position
                // flag is included.
                EnableMenuItem(hMenu, 0xF060, SysAPI.MF_DISABLED | SysAPI.MF_GRAYED);
            }
            else
            {
                EnableMenuItem(hMenu, 0xF060, SysAPI.MF_ENABLED);
            }
        }

        /// <summary>
        /// Clears or sets the minimize-box bit in the window style. Example: with isDisable true, a
        /// style of 0x16CF0000 becomes 0x16CD0000, because ANDing with ~0x20000 removes only that
        /// bit and keeps all the others.
        /// </summary>
        public static void DisableMinimizeButton(this Window window, bool isDisable)
        {
            const int GWL_STYLE = -16;          //WPF's Message code for Title Bar's Style 
            const int WS_MINIMIZEBOX = 0x20000; //STYLE for the Minimize Box (Button) 
            const int SWP_NOSIZE = 0x1;
            const int SWP_NOMOVE = 0x2;
            const int SWP_NOZORDER = 0x0004;
            const int SWP_FRAMECHANGED = 0x0020;

            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);

            if (isDisable)
            {
                currentStyle &= ~WS_MINIMIZEBOX;
            }
            else
            {
                currentStyle |= WS_MINIMIZEBOX;
            }

            // The modified style is written back whole; the change appears only once the frame is
            // redrawn below.
            SetWindowLong(hwnd, GWL_STYLE, currentStyle);
            // The flags keep the window's position, size and z-order unchanged and redraw the frame
            // with the new style.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                     SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }

        /// <summary>
        /// Applies the same steps as DisableMinimizeButton to the maximize-box bit 0x10000. Both
        /// methods can be used on one window, since each touches only its own bit.
        /// </summary>
        public static void DisableMaximizeButton(this Window window, bool isDisable)
        {
            const int GWL_STYLE = -16;          //WPF's Message code for Title Bar's Style 
            const int WS_MAXIMIZEBOX = 0x10000; //STYLE for the Maximize Box (Button) 
            const int SWP_NOSIZE = 0x1;
            const int SWP_NOMOVE = 0x2;
            const int SWP_NOZORDER = 0x0004;
            const int SWP_FRAMECHANGED = 0x0020;

            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);

            if (isDisable)
            {
                currentStyle &= ~WS_MAXIMIZEBOX;
            }
            else
            {
                currentStyle |= WS_MAXIMIZEBOX;
            }

            SetWindowLong(hwnd, GWL_STYLE, currentStyle);
            // Redraws the frame so the changed style shows; without SWP_FRAMECHANGED the title bar
            // can keep displaying the old buttons.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                     SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
    }
    #endregion

    #endregion
}
