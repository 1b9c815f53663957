/*
 * Names the four kinds of transfer update, from progress through cancellation and failure.
 */
namespace TelemetryNet
{
    public enum TransferUpdateType
    {
        ProgressUpdate,
        Completed,
        Cancelled,
        Failed
    }
}
