using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaro.ExtensionMenuLib.Tests
{
    /// <summary>
    /// Stands for a third party's add-on. The tests copy this assembly into a tool folder, and the
    /// menu loads this class from there into its own AppDomain. It reports the domain it runs in,
    /// the showModal flag and the environment it was handed, raises ClickHandlerError when the
    /// environment holds "fail", and reports completion through ModalHandlerEvent when modal.
    /// </summary>
    public class EchoAddOn : MarshalByRefObject, IExternalMenuCommand
    {
        Dictionary<string, string> _environment;

        public Dictionary<string, string> CommandEnvironment { set { _environment = value; } }

        public event Action<string> StatusMessage = delegate { };
        public event Action<Exception> ClickHandlerError = delegate { };
        public event Action<string> ModalHandlerEvent = delegate { };

        public void Run(bool showModal)
        {
            string failure;
            if (_environment.TryGetValue("fail", out failure))
            {
                ClickHandlerError(new InvalidOperationException(failure));
                return;
            }
            StatusMessage(String.Format("{0} modal={1} {2}", AppDomain.CurrentDomain.FriendlyName, showModal,
                String.Join(",", _environment.Select(pair => pair.Key + "=" + pair.Value))));
            if (showModal)
            {
                ModalHandlerEvent("done");
            }
        }
    }

    /// <summary>
    /// A loadable type that is not a menu command.
    /// </summary>
    public class NotAMenuCommand : MarshalByRefObject
    {
    }
}
