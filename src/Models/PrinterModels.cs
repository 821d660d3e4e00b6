/*
 * Declares plain enums for printer state, printer connection kind, spooler job state and task
 * handling state. No member has an explicit value, so each member's number follows declaration
 * order; for example, Ready is 0 and Unknown is 6.
 */
namespace PrinterManager.Models
{
    public enum PrinterStatus
    {
        Ready,
        Printing,
        Error,
        Offline,
        PaperOut,
        Online,
        Unknown
    }

    public enum PrinterType
    {
        Local,
        Network,
        USB,
        Unknown
    }

    public enum PrintJobStatus
    {
        Printing,
        Paused,
        Error,
        Deleting,
        Spooling,
        Completed,
        Deleted,
        Unknown
    }

    public enum TaskProcessStatus
    {
        Completed,
        Processing,
        WaitingForPrinter,
        Failed
    }
}
