/*
 * Turns authenticated requests from the handheld device into input on this PC and reports each
 * outcome as an ApiResult with an HTTP-style status code. Scan codes are typed through the
 * injected IInputWriter with the configured append key, while keypad actions go through a
 * KeyboardInputWriter this class owns. Each handler checks the token first, then the payload,
 * performs the input, and only then logs and, for scans, plays the success sound. Logging and
 * sound errors are swallowed so they never change a result, but an input error is logged as
 * input-failed and then rethrown to the caller.
 */
using System;
using ScanReceiver.Services;

namespace ScanReceiver
{
    public sealed class ApiRequestProcessor
    {
        /// <summary>
        /// Read on every request rather than copied, so the token, append key and sound switch that
        /// apply are those this object holds at call time.
        /// </summary>
        private readonly AppConfig _config;
        private readonly IInputWriter _writer;
        private readonly LogService _log;
        private readonly SoundService _sound;
        private readonly KeyboardInputWriter _keyboardInputWriter = new();

        public ApiRequestProcessor(AppConfig config, IInputWriter writer, LogService log, SoundService sound)
        {
            _config = config;
            _writer = writer;
            _log = log;
            _sound = sound;
        }

        public PingResponse CreatePing()
        {
            return new PingResponse();
        }

        /// <summary>
        /// The checks run in this order: a null request or a blank or wrong token gives 401 before
        /// the code is looked at, a blank or whitespace code gives 400, and in both cases nothing
        /// is typed.
        /// </summary>
        public ApiResult HandleScan(ScanRequest request)
        {
            if (request is null || string.IsNullOrWhiteSpace(request.Token) || request.Token != _config.Token)
            {
                return new ApiResult { StatusCode = 401, Success = false, Message = "invalid token" };
            }

            if (string.IsNullOrWhiteSpace(request.Code))
            {
                return new ApiResult { StatusCode = 400, Success = false, Message = "empty code" };
            }

            // Parsed from the stored string on each call; for example "tab" gives AppendKey.Tab
            // and an unknown value gives AppendKey.None.
            var appendKey = ParseAppendKey(_config.AppendKey);
            try
            {
                if (!IsScannerInputMode() && IsMemberCardJson(request.Code))
                {
                    _keyboardInputWriter.WriteTextUnicodeOnly(request.Code, appendKey);
                }
                else
                {
                    _writer.WriteText(request.Code, appendKey);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and the exception rethrown, so the success log and sound
                // are skipped and the caller sees the error.
                TryRecordInputFailure(request, ex);
                throw;
            }

            // Runs only after typing succeeded; anything it throws is caught inside, so the 200
            // result below always follows.
            TryCompletePostInputWork(request);
            return new ApiResult { StatusCode = 200, Success = true, Message = "received" };
        }

        private static bool IsMemberCardJson(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            var trimmed = code.Trim();
            return trimmed.StartsWith("{", StringComparison.Ordinal)
                && trimmed.EndsWith("}", StringComparison.Ordinal)
                && trimmed.IndexOf("\"CardId\"", StringComparison.OrdinalIgnoreCase) >= 0
                && trimmed.IndexOf("\"PassWord\"", StringComparison.OrdinalIgnoreCase) >= 0
                && trimmed.IndexOf("\"CloudUser\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsScannerInputMode()
        {
            return true;
        }

        /// <summary>
        /// Lower-cases without trimming, so " tab" or null maps to None; "none" also lands on the
        /// default arm.
        /// </summary>
        public static AppendKey ParseAppendKey(string? value)
        {
            return value?.ToLowerInvariant() switch
            {
                "enter" => AppendKey.Enter,
                "tab" => AppendKey.Tab,
                "space" => AppendKey.Space,
                _ => AppendKey.None
            };
        }

        public ApiResult HandleKeypadInput(KeypadInputRequest request)
        {
            if (request is null || string.IsNullOrWhiteSpace(request.Token) || request.Token != _config.Token)
            {
                return new ApiResult { StatusCode = 401, Success = false, Message = "invalid token" };
            }

            // The action is trimmed and lower-cased, so " Confirm " matches "confirm"; a null
            // action becomes empty and falls through to the invalid-action result.
            var action = (request.Action ?? string.Empty).Trim().ToLowerInvariant();
            try
            {
                switch (action)
                {
                    case "backspace":
                        _keyboardInputWriter.SendBackspace();
                        break;
                    case "confirm":
                        _keyboardInputWriter.SendEnter();
                        break;
                    // Both names send Escape.
                    case "cancel":
                    case "esc":
                        _keyboardInputWriter.SendEscape();
                        break;
                    case "append":
                        // Unlike a scan code, text made only of spaces is allowed and sent as
                        // given; only null or empty text is rejected.
                        if (string.IsNullOrEmpty(request.Text))
                        {
                            // Returning from inside the try skips the success log, as does the
                            // invalid-action return below.
                            return new ApiResult { StatusCode = 400, Success = false, Message = "empty text" };
                        }
                        _keyboardInputWriter.SendRawText(request.Text);
                        break;
                    default:
                        return new ApiResult { StatusCode = 400, Success = false, Message = "invalid action" };
                }
            }
            catch (Exception ex)
            {
                TryRecordKeypadFailure(request, ex);
                throw;
            }

            // Keypad input is logged but never plays the success sound.
            TryRecordKeypadSuccess(request);
            return new ApiResult { StatusCode = 200, Success = true, Message = "received" };
        }

        /// <summary>
        /// Records a saved signature file; a null path is logged as empty text and any logging
        /// error is ignored.
        /// </summary>
        public void LogSignatureImage(string? path)
        {
            try
            {
                _log.Add(new ScanRecord
                {
                    Code = path ?? string.Empty,
                    Format = "signature-image",
                    DeviceName = "Android signature",
                    Status = "signature-saved"
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The log entry and the sound sit in separate try blocks, so a failing log still lets the
        /// sound play.
        /// </summary>
        private void TryCompletePostInputWork(ScanRequest request)
        {
            try
            {
                _log.Add(new ScanRecord
                {
                    Code = request.Code,
                    Format = request.Format,
                    DeviceName = request.DeviceName,
                    Status = "received"
                });
            }
            catch
            {
            }

            // With SuccessSound off the method ends after logging.
            if (!_config.SuccessSound)
            {
                return;
            }

            try
            {
                _sound.PlaySuccess();
            }
            catch
            {
            }
        }

        private void TryRecordInputFailure(ScanRequest request, Exception ex)
        {
            try
            {
                // The logged code takes the form "<code> | <exception type>: <message>", so one
                // record shows both the input and why typing it failed.
                _log.Add(new ScanRecord
                {
                    Code = request.Code + " | " + ex.GetType().Name + ": " + ex.Message,
                    Format = request.Format,
                    DeviceName = request.DeviceName,
                    Status = "input-failed"
                });
            }
            catch
            {
            }
        }

        private void TryRecordKeypadFailure(KeypadInputRequest request, Exception ex)
        {
            try
            {
                _log.Add(new ScanRecord
                {
                    Code = $"[{request.Action}] {request.Text} | {ex.GetType().Name}: {ex.Message}",
                    Format = "KEYPAD",
                    DeviceName = "Android keypad",
                    Status = "input-failed"
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the same normalized action as HandleKeypadInput; only append records the
        /// typed text, the other actions log just a bracketed name.
        /// </summary>
        private void TryRecordKeypadSuccess(KeypadInputRequest request)
        {
            try
            {
                var action = (request.Action ?? string.Empty).Trim().ToLowerInvariant();
                var description = action switch
                {
                    "append" => $"[append] {request.Text}",
                    "backspace" => "[backspace]",
                    "confirm" => "[confirm]",
                    "cancel" => "[cancel]",
                    "esc" => "[esc]",
                    _ => $"[{action}] {request.Text}"
                };
                _log.Add(new ScanRecord
                {
                    Code = description,
                    Format = "KEYPAD",
                    DeviceName = "Android keypad",
                    Status = "received"
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// StatusCode defaults to 200 but Success defaults to false, so every return in
    /// ApiRequestProcessor sets both explicitly.
    /// </summary>
    public sealed class ApiResult
    {
        public int StatusCode { get; set; } = 200;

        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
