/*
 * Progress steps reported through UpgraderEventArgs.EventType; Upgrader.OnUpgradeEvent traces some
 * of them and ignores the rest, including None.
 */
namespace Dalvato.Go.Upgrader
{
    public enum UpgraderEventType
    {
        None,
        StartUpgradeApplication,
        CleanApplicationDirectory,
        UpgradeApplicationInProgress,
        EndUpgradeApplication,
        UpgradeDriver,
        UpgradeLanguage,
        EndUpgradeAll,
        StartProgrammingProcedure,
        SuccessfulEndProgrammingProcedure,
        FailedEndProgrammingProcedure,
        StartUpgradeServiceController
    };
}
