using System;
using System.Management.Automation;

namespace Dalvato.Go.Common.Helpers
{
    public static class PowerShellHelper
    {
        /// <summary>
        /// Runs the script text in process and hands each output object to onLine as it comes.
        /// </summary>
        public static void Run(string script, Action<string> onLine)
        {
            using var powerShell = PowerShell.Create();
            var output = new PSDataCollection<PSObject>();
            output.DataAdded += (_, e) => onLine(output[e.Index]?.ToString());

            powerShell.AddScript(script);
            powerShell.Invoke(null, output);
        }
    }
}
