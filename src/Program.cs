/*
 * Clears legacy folders, then runs the upgrade and returns its result as the process exit code.
 */
using System;

namespace Dalvato.Go.Upgrader
{
    using Common.Helpers;

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            LegacyCleaner.ApplicationFolderCommon();

            LegacyCleaner.UpgraderFolder();

            var upgrader = new Upgrader
            {
                StartTelevisServiceAsAProcess = (args.Length != 0) && args[ 0 ].EqualsInvariant( "process" )
            };

            return upgrader.DoUpgrade();
        }
    }
}
