/*
 * Handles the SMS send endpoint of the HTTP listener API, routing only a POST to the "send"
 * segment and answering everything else with a 404 problem response. A matching request body is
 * deserialized and validated through ApiServerHelper, the recipient list is cleaned, and the
 * message goes to SmsSender.SendMessage. Its recipient and segment counts are returned as JSON
 * with 200.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Services.ApiHelpers.Dtos;

namespace AlreLix.Services.ApiHelpers
{
    public class SmsApiHelper
    {
        /// <summary>
        /// One static logger shared by all calls; it records only unexpected send failures.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger(typeof(SmsApiHelper));

        /// <summary>
        /// POST /api/sms/send
        /// </summary>
        public static async Task HandleSmsAsync(
            HttpListenerContext context,
            HttpListenerResponse response,
            string[] segments,
            CancellationToken cancellationToken)
        {
            var method = context.Request.HttpMethod;

            // The segment count, the "send" check and the method check must all pass. A GET to the
            // send path also reaches the 404 below.
            if (segments.Length == 3
                && string.Equals(segments[2], "send", StringComparison.OrdinalIgnoreCase)
                && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                var dto = await ApiServerHelper.DeserializeAsync<SmsSendRequest>(context.Request).ConfigureAwait(false);
                if (dto == null)
                {
                    await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.").ConfigureAwait(false);
                    return;
                }

                // Field-level errors from validation are returned as a dictionary inside a 400
                // body, and nothing is sent.
                if (!ApiServerHelper.TryValidate(dto, out var validationErrors))
                {
                    await ApiServerHelper.WriteJsonAsync(
                        response,
                        new ValidationErrorResponse<Dictionary<string, string[]>>(validationErrors),
                        HttpStatusCode.BadRequest).ConfigureAwait(false);
                    return;
                }

                // Blank entries are dropped and the rest trimmed before an ordinal duplicate
                // check, so [" a", "a", ""] becomes ["a"].
                var recipients = dto.Recipients
                    .Where(r => !string.IsNullOrWhiteSpace(r))
                    .Select(r => r.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // A list that held only blank entries passes validation but is rejected here with
                // 400.
                if (recipients.Count == 0)
                {
                    await ApiServerHelper.WriteJsonAsync(
                        response,
                        new ErrorResponse<string>("حداقل یک شماره گیرنده معتبر لازم است."),
                        HttpStatusCode.BadRequest).ConfigureAwait(false);
                    return;
                }

                try
                {
                    // The send runs synchronously on this thread. An InvalidOperationException
                    // becomes a 400 carrying its message, and any other exception becomes a 500.
                    var result = SmsSender.SendMessage(recipients, dto.Message);
                    await ApiServerHelper.WriteJsonAsync(
                        response,
                        new SmsSendResponse(result.RecipientCount, result.SegmentCount),
                        HttpStatusCode.OK).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                {
                    await ApiServerHelper.WriteJsonAsync(
                        response,
                        new ErrorResponse<string>(ex.Message),
                        HttpStatusCode.BadRequest).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Logged at Debug level only, so it is hidden unless Debug output is enabled.
                    _log.Debug("Failed to send SMS\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                    await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.InternalServerError, "خطا در ارسال پیامک.").ConfigureAwait(false);
                }

                // Without this return, a handled request would also receive the 404 below.
                return;
            }

            await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.").ConfigureAwait(false);
        }
    }
}
