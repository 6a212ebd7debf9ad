/*
 * Defines the contract for a menu command: it takes an environment dictionary, reports status,
 * errors and modal events, and runs.
 */
using System;
using System.Collections.Generic;

namespace Zensaro.ExtensionMenuLib
{
    public interface IExternalMenuCommand
    {
        /// <summary>
        /// Write-only, so callers can hand over the environment but cannot read it back through
        /// this interface.
        /// </summary>
        Dictionary<string, string> CommandEnvironment { set; }

        event Action<string> StatusMessage;
        event Action<Exception> ClickHandlerError;
        event Action<string> ModalHandlerEvent;

        void Run(bool showModal);
    }
}
