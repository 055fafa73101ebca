/*
 * Provides the JSON plumbing for the HttpListener API: writing payloads and problem messages with
 * a status code, reading and validating request bodies, and parsing dates. It also serves the
 * Swagger page and spec from the application directory. All reads and writes share one set of
 * serializer options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Radin6700.LegacyRadinHelperClasses;
using AlreLix.Models;
using AlreLix.Services.ApiHelpers.Dtos;

namespace AlreLix.Services.ApiHelpers
{
    public static class ApiServerHelper
    {
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static async Task WriteJsonAsync(HttpListenerResponse response, object payload, HttpStatusCode statusCode)
        {
            // Status and content type must be set before the body is written, because headers go
            // out with the first output bytes. The response is not closed here.
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json; charset=utf-8";
            // Serializes by runtime type so members of derived and anonymous types appear. A null
            // payload is written as null with the status unchanged.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, payload?.GetType() ?? typeof(object), SerializerOptions);
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        public static Task WriteProblemAsync(HttpListenerResponse response, HttpStatusCode statusCode, string message)
        {
            // With the camelCase policy the body is {"message": "..."}.
            return WriteJsonAsync(response, new { message }, statusCode);
        }

        public static Task RespondMethodNotAllowedAsync(HttpListenerContext context)
        {
            return WriteProblemAsync(context.Response, HttpStatusCode.MethodNotAllowed, "Method not allowed.");
        }

        public static AjaxResponse<T> CreateErrorResponse<T>(string message, string details, string code)
        {
            return new AjaxResponse<T>
            {
                Success = false,
                Error = new AjaxErrorInfo { Message = message, Details = details, Code = code }
            };
        }

        public static async Task<T> DeserializeAsync<T>(HttpListenerRequest request)
        {
            // The reader falls back to UTF-8 when the request declares no encoding. Disposing it
            // also closes the input stream.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                try
                {
                    // An empty body and malformed JSON both give default, null for reference
                    // types, so callers cannot tell them apart.
                    return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, SerializerOptions);
                }
                catch (JsonException)
                {
                    return default;
                }
            }
        }

        public static bool TryValidate(object instance, out Dictionary<string, string[]> errors)
        {
            var results = new List<ValidationResult>();
            // Passing true checks every validation attribute, not only Required.
            var valid = Validator.TryValidateObject(instance, new ValidationContext(instance), results, true);
            // Messages are grouped by member name. A result naming no member goes under the
            // empty-string key; two failures on Name give Name mapped to both messages.
            errors = results
                .SelectMany(r => (r.MemberNames.Any() ? r.MemberNames : new[] { string.Empty }).Select(m => (Member: m, r.ErrorMessage)))
                .GroupBy(e => e.Member)
                .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray());
            return valid;
        }

        public static DateTime? ParseDate(string value)
        {
            // Parsed with the invariant culture, and text without an offset counts as local time.
            // Null or unparsable input gives null.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date) ? date : (DateTime?)null;
        }

        public static Task WriteCommandResponseAsync(HttpListenerResponse response, CommandResult result, string error)
        {
            // A null error means 200; any error text means 502.
            return WriteJsonAsync(response, new WorkstationCommandResponse(result, error), error == null ? HttpStatusCode.OK : HttpStatusCode.BadGateway);
        }

        public static Task WritePingResponseAsync(HttpListenerResponse response, CommandResult result, int workstationNumber, string activeUserName, string activeUserRole, string error)
        {
            return WriteJsonAsync(response, new WorkstationPingResponse(result, workstationNumber, activeUserName, activeUserRole, error), error == null ? HttpStatusCode.OK : HttpStatusCode.BadGateway);
        }

        public static string ReadSwaggerJson()
        {
            // Throws if swagger.json is not in the application base directory.
            return File.ReadAllText(GetSwaggerUiAssetPath("swagger.json"), Encoding.UTF8);
        }

        public static string GetSwaggerUiAssetPath(string fileName)
        {
            return Path.Combine(AppContext.BaseDirectory, fileName);
        }

        public static string GetSwaggerHtml()
        {
            // The page fetches its scripts and styles from /swagger/ and the spec from
            // /swagger/v1/swagger.json, so the listener has to answer those paths.
            return @"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8"" />
  <title>AlreLix API</title>
  <link rel=""stylesheet"" href=""/swagger/swagger-ui.min.css"" />
</head>
<body>
  <div id=""swagger-ui""></div>
  <script src=""/swagger/swagger-ui-bundle.min.js""></script>
  <script>window.ui = SwaggerUIBundle({ url: '/swagger/v1/swagger.json', dom_id: '#swagger-ui' });</script>
</body>
</html>";
        }
    }

    /// <summary>
    /// Serializes as {"error": ...} under the shared camelCase options.
    /// </summary>
    public class ErrorResponse<T>
    {
        public ErrorResponse(T error)
        {
            Error = error;
        }

        public T Error { get; }
    }

    /// <summary>
    /// Serializes as {"errors": ...}, for example the dictionary built by TryValidate.
    /// </summary>
    public class ValidationErrorResponse<T>
    {
        public ValidationErrorResponse(T errors)
        {
            Errors = errors;
        }

        public T Errors { get; }
    }
}
