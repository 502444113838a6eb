/*
 * The key typed after a scanned code. The config keeps it as a lower-case string ("enter", "tab",
 * "space", "none"); ApiRequestProcessor.ParseAppendKey turns that string into this value, and any
 * unknown string becomes None.
 */
namespace ScanReceiver
{
    public enum AppendKey
    {
        None,
        Enter,
        Tab,
        Space
    }
}
