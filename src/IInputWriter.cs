/*
 * Types a received scan code into the foreground application. MainForm creates the writer for the
 * configured input mode and ApiRequestProcessor calls it for every accepted scan.
 */
namespace ScanReceiver
{
    public interface IInputWriter
    {
        /// <summary>
        /// Types the text, then presses the append key (nothing for AppendKey.None). Errors are
        /// thrown to the caller, which logs them as input-failed.
        /// </summary>
        void WriteText(string text, AppendKey appendKey);
    }
}
