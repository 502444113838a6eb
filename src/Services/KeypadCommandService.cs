/*
 * Keeps an atomic count of keypad-open requests (the keypad hotkey); the handheld polls the count
 * and opens its keypad when the value changes.
 */
namespace ScanReceiver.Services;

public sealed class KeypadCommandService
{
    private long _openRequestId;

    public long RequestOpen() => Interlocked.Increment(ref _openRequestId);

    public long CurrentOpenRequestId => Interlocked.Read(ref _openRequestId);
}
