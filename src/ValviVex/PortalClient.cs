/*
 * Wraps the subscription portal's HTTP API: catalog, trial start, status, booking lookup and
 * activation, coupon check and booking submission with an optional receipt upload. JSON requests
 * go through PostJsonAsync, and every response goes through ReadResponseAsync. On success that
 * returns the deserialized body; otherwise it throws InvalidOperationException carrying the
 * server's message. Before deserializing, ISO dates are rewritten into the \/Date(ms)\/ form
 * JavaScriptSerializer reads. One HttpClient per instance is shared by all calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValviVex
{
    internal sealed class PortalClient
    {
        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Matches a whole quoted ISO-8601 value with an optional fraction of up to seven digits
        /// and an optional Z or offset; every such string in a body is rewritten, whatever property
        /// holds it.
        /// </summary>
        private static readonly Regex IsoDateValueRegex = new Regex(
            @"""(?<date>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})?)""",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public PortalClient()
        {
            // OR-ing adds TLS 1.2 for the whole process while keeping protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Relative request paths resolve against BaseAddress, so a base set through the
            // environment variable needs a trailing slash to keep its own path segment; requests
            // longer than 45 seconds are cancelled.
            _http = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("RENTERIX_PORTAL_BASE_URL") ?? "https://subscription-portal.example/"),
                Timeout = TimeSpan.FromSeconds(45)
            };
        }

        public async Task<CatalogResponse> GetCatalogAsync()
        {
            // Connection failures and the HttpClient timeout, which surfaces as
            // TaskCanceledException, become InvalidOperationException with a message for the user.
            try
            {
                using (var response = await _http.GetAsync("api/client-portal/catalog"))
                    return await ReadResponseAsync<CatalogResponse>(response);
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException("تعذر الاتصال بالسيرفر. تأكد من اتصال الإنترنت ثم حاول مرة أخرى.");
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("استغرق الاتصال بالسيرفر وقتًا طويلًا. حاول مرة أخرى.");
            }
        }

        public Task<PortalAccessResponse> StartTrialAsync(string name, string email, string product, string hwid)
        {
            return PostJsonAsync<PortalAccessResponse>("api/client-portal/start-trial", new { name, email, product, hwid });
        }

        public Task<PortalAccessResponse> GetStatusAsync(string product, string hwid, string renterixBeamToken, string renterixQsToken)
        {
            // Besides the caller's tokens, the body carries the hardware snapshot and values read
            // from both license key files at the moment of the call.
            return PostJsonAsync<PortalAccessResponse>("api/client-portal/status", new
            {
                product,
                hwid,
                renterixBeamToken,
                renterixQsToken,
                deviceInfo = DeviceIdentity.Snapshot,
                envelope = Renterix.Licensing.LicenseClient.Envelope("RENTERIX-BEAM"),
                renterixBeamActivationCode = LicenseCredentialReader.ReadActivationCode("Renterix_BEAM_License.key"),
                renterixQsActivationCode = LicenseCredentialReader.ReadActivationCode("Renterix_QS_License.key")
            });
        }

        public Task<PortalAccessResponse> GetBookingResourcesAsync(int bookingNumber, string password, string hwid)
        {
            return PostJsonAsync<PortalAccessResponse>("api/client-portal/booking-resources", new { bookingNumber, password, hwid });
        }

        public Task<PortalAccessResponse> ActivateBookingAsync(int bookingNumber, string password, string hwid)
        {
            // Unlike GetStatusAsync, tokens are read here from the key files rather than passed
            // in.
            return PostJsonAsync<PortalAccessResponse>("api/client-portal/activate-booking", new
            {
                bookingNumber,
                password,
                hwid,
                renterixBeamToken = LicenseCredentialReader.ReadToken("Renterix_BEAM_License.key"),
                renterixQsToken = LicenseCredentialReader.ReadToken("Renterix_QS_License.key"),
                renterixBeamActivationCode = LicenseCredentialReader.ReadActivationCode("Renterix_BEAM_License.key"),
                renterixQsActivationCode = LicenseCredentialReader.ReadActivationCode("Renterix_QS_License.key")
            });
        }

        public async Task<CouponValidationResponse> ValidateCouponAsync(string code, string duration)
        {
            var url = "api/order/check-coupon?code=" + Uri.EscapeDataString(code)
                + "&duration=" + Uri.EscapeDataString(duration);
            // No catch here: network failures and timeouts reach the caller as their original
            // exception types.
            using (var response = await _http.GetAsync(url))
                return await ReadResponseAsync<CouponValidationResponse>(response);
        }

        public async Task<BookingResponse> SubmitBookingAsync(string name, string email, string wallet, PortalPlan plan, string couponCode, decimal totalPrice, string receiptPath, string hwid)
        {
            string courseType;
            // An unsupported CourseType throws before any request is built or sent; for example
            // "combo" is sent as "renterix-combo" while bundleType keeps "combo".
            switch (plan.CourseType)
            {
                case "shop": courseType = "renterix-beam"; break;
                case "qs": courseType = "renterix-qs"; break;
                case "combo": courseType = "renterix-combo"; break;
                case "excel": courseType = "excel-vba"; break;
                default: throw new InvalidOperationException("خطة الاشتراك المختارة غير مدعومة.");
            }

            var cartJson = _json.Serialize(new[] { new { courseType, courseName = "renterix", bundleType = plan.CourseType, duration = plan.Duration } });

            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(name), "UserName");
                form.Add(new StringContent(hwid), "Hwid");
                form.Add(new StringContent(wallet), "WalletNum");
                // Invariant culture keeps '.' as the decimal separator, so 12.5 is sent as "12.5"
                // on any system locale.
                form.Add(new StringContent(totalPrice.ToString(CultureInfo.InvariantCulture)), "TotalPrice");
                form.Add(new StringContent(cartJson), "CartJson");
                form.Add(new StringContent("EMAIL:" + email + " | SOURCE:ValviVex"), "SenderInfo");
                // A blank coupon is left out of the form entirely; others are sent trimmed.
                if (!string.IsNullOrWhiteSpace(couponCode))
                    form.Add(new StringContent(couponCode.Trim()), "CouponCode");

                // Declared outside try so finally can close the receipt file whether the upload
                // succeeds or throws; a missing or unreadable file throws from File.OpenRead as an
                // IO exception, which the catches below do not translate.
                FileStream receiptStream = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(receiptPath))
                    {
                        receiptStream = File.OpenRead(receiptPath);
                        form.Add(new StreamContent(receiptStream), "TransferImg", Path.GetFileName(receiptPath));
                    }

                    using (var response = await _http.PostAsync("api/courses/book-cart", form))
                        return await ReadResponseAsync<BookingResponse>(response);
                }
                catch (HttpRequestException)
                {
                    throw new InvalidOperationException("تعذر الاتصال بالسيرفر. تأكد من اتصال الإنترنت ثم حاول مرة أخرى.");
                }
                catch (TaskCanceledException)
                {
                    throw new InvalidOperationException("استغرق الاتصال بالسيرفر وقتًا طويلًا. حاول مرة أخرى.");
                }
                finally
                {
                    receiptStream?.Dispose();
                }
            }
        }

        private async Task<T> PostJsonAsync<T>(string path, object payload)
        {
            try
            {
                var json = _json.Serialize(payload);
                // Anonymous object property names are serialized as written, so the server sees
                // camelCase keys such as renterixBeamToken.
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(path, content))
                    return await ReadResponseAsync<T>(response);
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException("تعذر الاتصال بالسيرفر. تأكد من اتصال الإنترنت ثم حاول مرة أخرى.");
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("استغرق الاتصال بالسيرفر وقتًا طويلًا. حاول مرة أخرى.");
            }
        }

        private async Task<T> ReadResponseAsync<T>(HttpResponseMessage response)
        {
            // The body is read before the status check so error responses can supply their
            // message.
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // A body deserializing to null, such as the literal null, counts as an invalid
                // response.
                var result = _json.Deserialize<T>(NormalizeIsoDatesForNetFramework(body));
                if (result == null) throw new InvalidOperationException("لم يُرجع السيرفر استجابة صالحة.");
                return result;
            }

            string message;
            try
            {
                // Error bodies are tried as ErrorResponse; a missing Message falls back to the raw
                // body, and a body that is empty or whitespace gives a generic message with the
                // numeric status, for example 500.
                var error = _json.Deserialize<ErrorResponse>(body);
                message = error?.Message ?? body;
            }
            catch { message = body; }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "حدث خطأ في السيرفر (" + (int)response.StatusCode + ")." : message);
        }

        /// <summary>
        /// JavaScriptSerializer reads DateTime from the \/Date(milliseconds)\/ form, so ISO strings
        /// are converted; strings that fail to parse are left unchanged.
        /// </summary>
        private static string NormalizeIsoDatesForNetFramework(string json)
        {
            return IsoDateValueRegex.Replace(json, match =>
            {
                DateTimeOffset parsed;
                // Values without Z or an offset are taken as UTC; values with an offset are
                // shifted to UTC, so one second past the epoch at +02:00 gives -7199000
                // milliseconds.
                if (!DateTimeOffset.TryParse(match.Groups["date"].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                    return match.Value;

                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The cast truncates sub-millisecond fractions, and the escaped slashes are what
                // the serializer expects inside the quoted string.
                var milliseconds = (long)(parsed.UtcDateTime - epoch).TotalMilliseconds;
                return "\"\\/Date(" + milliseconds.ToString(CultureInfo.InvariantCulture) + ")\\/\"";
            });
        }
    }
}
