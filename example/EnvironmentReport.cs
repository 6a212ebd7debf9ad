using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Zensaro.ExtensionMenuLib.Example
{
    /// <summary>
    /// An add-on as a third party would write one: it reports the environment the host handed it
    /// and, run modal, shows a message box and reports that it is done when the box is closed.
    /// </summary>
    public class EnvironmentReport : MarshalByRefObject, IExternalMenuCommand
    {
        Dictionary<string, string> _environment;

        public Dictionary<string, string> CommandEnvironment { set { _environment = value; } }

        public event Action<string> StatusMessage = delegate { };
        public event Action<Exception> ClickHandlerError = delegate { };
        public event Action<string> ModalHandlerEvent = delegate { };

        public void Run(bool showModal)
        {
            foreach (KeyValuePair<string, string> pair in _environment)
            {
                StatusMessage(String.Format("add-on in {0}: {1} = {2}", AppDomain.CurrentDomain.FriendlyName, pair.Key, pair.Value));
            }
            if (showModal)
            {
                MessageBox.Show("The host window stays disabled until this box is closed.", "Environment report");
                ModalHandlerEvent("done");
            }
        }
    }
}
