/*
 * Hands on whichever ApiRequestProcessor MainForm currently holds. MainForm replaces its processor
 * when it rebuilds the runtime pipeline, so long-lived services (the second screen) take this
 * provider instead of a processor and ask it each time.
 */
namespace ScanReceiver
{
    public sealed class ApiRequestProcessorProvider
    {
        private readonly Func<ApiRequestProcessor> _getProcessor;

        public ApiRequestProcessorProvider(Func<ApiRequestProcessor> getProcessor)
        {
            _getProcessor = getProcessor;
        }

        /// <summary>
        /// The processor at the time of the call; null while MainForm has not built one yet.
        /// </summary>
        public ApiRequestProcessor? Current => _getProcessor();
    }
}
