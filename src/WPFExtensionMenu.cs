using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zensaro.ExtensionMenuLib
{
    [Serializable]
    public class WPFExtensionMenu : ExtensionMenuBase
    {
        #region Public Variables
        public Window ParentWindow
        {
            get { return _ParentWindow; }
            set { _ParentWindow = value; }
        }
        #endregion

        #region Private Variables
        private Window _ParentWindow;
        #endregion

        #region Public Methods
        /// <summary>
        /// The window is disabled as a whole and its close, maximize and minimize buttons
        /// separately, so that during a modal command the user can neither use nor close or resize
        /// the parent.
        /// </summary>
        protected override void EnableParent(bool enable)
        {
            if (_ParentWindow != null)
            {
                _ParentWindow.IsEnabled = enable;
                SysAPI.DisableCloseButton(_ParentWindow, !enable);
                SysAPI.DisableMaximizeButton(_ParentWindow, !enable);
                SysAPI.DisableMinimizeButton(_ParentWindow, !enable);
            }
        }

        /// <summary>
        /// The handler is subscribed before Run so a completion reported during Run is not missed.
        /// </summary>
        protected override void Run(IExternalMenuCommand extensionInterface)
        {
            // subscribe to the message
            extensionInterface.ModalHandlerEvent += new Action<string>(extension_ModalHandlerEvent);

            // run the command
            extensionInterface.Run(ShowModal);
        }

        /// <summary>
        /// Raised by the command when it is done; the handler may run on another thread, so
        /// re-enabling goes through the application dispatcher onto the UI thread.
        /// </summary>
        void extension_ModalHandlerEvent(string obj)
        {
            // dispatch this so it does not affect the mainline
            System.Windows.Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    // close the modality
                    EnableParent(true);
                }));
        }
        public void FillMenu()
        {
            // Configuration is read again on each call, and the list is cleared so repeated fills
            // do not duplicate entries.
            ReadConfigurationFiles();
            _menuItems.Clear();

            // go through each of the menu item information, and get the icons
            foreach (var eInfo in _externalMenuCommandInfoList)
            {
                // create a new item
                MenuItemViewModel mItem = new MenuItemViewModel(ExecuteCommand);
                mItem.Name = eInfo.Name;
                mItem.ToolTipText = eInfo.ToolTipText;
                mItem.CommandInfo = eInfo;

                // Items with neither an assembly file nor a command keep no icon but are still
                // added.
                if (!string.IsNullOrEmpty(eInfo.AssemblyFile) || eInfo.IsCommand)
                {
                    // ok there is an assembly file from which we can extract the icon
                    string libFile = string.Empty;
                    if (eInfo.IsCommand)
                    {
                        //try the path of the command
                        libFile = Path.Combine(eInfo.Path, eInfo.Command);
                        // When the command file is not found beside its path, the icon of the
                        // system command processor is shown instead.
                        if (!File.Exists(libFile))
                        {
                            // now take the path of the command processor
                            libFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "cmd.exe");
                        }
                    }
                    else
                    {
                        libFile = Path.Combine(eInfo.Path, eInfo.AssemblyFile);
                    }

                    if (File.Exists(libFile))
                    {
                        // extract the icon
                        var icon = System.Drawing.Icon.ExtractAssociatedIcon(libFile);
                        if (icon != null)
                        {
                            // create a bitmap
                            Bitmap iconBmp = new Bitmap(IconSize, IconSize);
                            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(iconBmp))
                            {
                                // draw the icon into the bitmap.
                                gr.DrawIcon(icon, new System.Drawing.Rectangle(0, 0, IconSize, IconSize));
                            }
                            // convert this to a BitmapSource, which copies the pixels, so the
                            // bitmap handle can be deleted after
                            IntPtr hBitmap = iconBmp.GetHbitmap();
                            BitmapSource bmpSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            DeleteObject(hBitmap);
                            // Freezing makes the image read-only so it can be used from other
                            // threads.
                            bmpSource.Freeze();
                            // make an image and add it to the view model
                            mItem.Icon = new System.Windows.Controls.Image { Source = bmpSource };
                        }
                    }
                }

                // Adding to the observable collection notifies bound menus of each new item.
                _menuItems.Add(mItem);  // triggers notify
            }
        }

        public ObservableCollection<MenuItemViewModel> MenuItems { get { return _menuItems; } }
        #endregion

        #region Private Variables
        private ObservableCollection<MenuItemViewModel> _menuItems = new ObservableCollection<MenuItemViewModel>();

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #endregion



    }
}
