/*
 * Keeps an atomic count of cancel requests; a changed value signals a new cancellation.
 */
namespace ScanReceiver.Services;

public sealed class SignatureCommandService
{
    private long _cancelRequestId;

    public long RequestCancel() => Interlocked.Increment(ref _cancelRequestId);

    public long CurrentCancelRequestId => Interlocked.Read(ref _cancelRequestId);
}
