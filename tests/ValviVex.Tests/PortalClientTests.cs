/*
 * Each test gets a fresh TestServer, and RENTERIX_PORTAL_BASE_URL points at it before the
 * PortalClient is built. The tests check JSON reading, query escaping, UTC dates, how failing
 * replies become InvalidOperationException messages, and the booking upload.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ValviVex.Tests
{
    public class PortalClientTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly PortalClient _client;

        public PortalClientTests()
        {
            Environment.SetEnvironmentVariable("RENTERIX_PORTAL_BASE_URL", _server.Url);
            _client = new PortalClient();
        }

        /// <summary>
        /// Clearing the variable keeps later tests from reaching a closed server.
        /// </summary>
        public void Dispose() { _server.Dispose(); Environment.SetEnvironmentVariable("RENTERIX_PORTAL_BASE_URL", null); }

        [Fact]
        public async Task ReadsPlansCouponsAndIsoDates()
        {
            _server.Body = "{\"Plans\":[{\"Name\":\"بيم\",\"CourseType\":\"shop\",\"Duration\":\"سنة\",\"Price\":2500.5}]}";
            PortalPlan plan = Assert.Single((await _client.GetCatalogAsync()).Plans);
            Assert.Equal(("shop", "سنة", 2500.5m), (plan.CourseType, plan.Duration, plan.Price));

            _server.Body = "{\"Valid\":true,\"DiscountPercent\":25,\"Message\":\"خصم\"}";
            CouponValidationResponse coupon = await _client.ValidateCouponAsync("A&B", plan.Duration);
            Assert.True(coupon.Valid); Assert.Equal(25m, coupon.DiscountPercent);
            // Index 1 because the catalog request was index 0; "&" is escaped as %26 and the
            // Arabic duration as percent-encoded UTF-8 bytes.
            Assert.StartsWith("/api/order/check-coupon?code=A%26B&duration=%D8%B3%D9%86%D8%A9", _server.Requests[1]);

            _server.Body = "{\"Message\":\"نشط\",\"ExpiresAt\":\"2027-03-04T05:06:07.5+02:00\"}";
            PortalAccessResponse status = await _client.GetStatusAsync("RENTERIX-QS", "CPU-BIOS$DISK", "beam", "qs");
            // The +02:00 offset turns 05:06:07.5 into 03:06:07.5 UTC.
            Assert.Equal((new DateTime(2027, 3, 4, 3, 6, 7, 500), DateTimeKind.Utc), (status.ExpiresAt.Value, status.ExpiresAt.Value.Kind));
            // The status request body uses camelCase JSON property names.
            Assert.Contains("\"renterixQsToken\":\"qs\"", _server.Requests[2]);
        }

        [Fact]
        public async Task ErrorsCarryThePortalsMessage()
        {
            // A JSON Message field becomes the exception message, a plain-text body is used as it
            // is, and an empty body gives a generic message containing the status code.
            _server.Status = 403; _server.Body = "{\"Message\":\"التجربة غير متاحة\"}";
            Assert.Equal("التجربة غير متاحة", (await Assert.ThrowsAsync<InvalidOperationException>(() => _client.StartTrialAsync("n", "e", "RENTERIX-BEAM", "h"))).Message);
            _server.Status = 402; _server.Body = "awaiting review";
            Assert.Equal("awaiting review", (await Assert.ThrowsAsync<InvalidOperationException>(() => _client.ActivateBookingAsync(7, "p", "h"))).Message);
            _server.Status = 500; _server.Body = "";
            Assert.Equal("حدث خطأ في السيرفر (500).", (await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetBookingResourcesAsync(7, "p", "h"))).Message);

            // With the listener closed the request cannot connect, and the message reports a
            // connection failure.
            _server.Dispose();
            Assert.StartsWith("تعذر الاتصال بالسيرفر", (await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetCatalogAsync())).Message);
        }

        [Fact]
        public async Task BookingMapsTheCourseAndSendsTheReceipt()
        {
            string receipt = Path.GetTempFileName();
            File.WriteAllText(receipt, "receipt-bytes");
            _server.Body = "{\"BookingNumber\":1001,\"Password\":\"pw\",\"Message\":\"تم\"}";
            // The course type "qs" is expected to appear as "renterix-qs" in the request, with the
            // receipt file's bytes in the body.
            BookingResponse booking = await _client.SubmitBookingAsync("n", "e@x", "0100", new PortalPlan { CourseType = "qs", Duration = "سنة" }, "YEAR25", 1875m, receipt, "h");
            Assert.Equal((1001, "pw"), (booking.BookingNumber, booking.Password));
            Assert.Contains("renterix-qs", _server.Requests[0]);
            Assert.Contains("receipt-bytes", _server.Requests[0]);

            // An unsupported course type throws before any request is sent, so the server still
            // holds only the first request.
            var unsupported = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.SubmitBookingAsync("n", "e", "w", new PortalPlan { CourseType = "cad" }, "", 1m, receipt, "h"));
            Assert.Equal("خطة الاشتراك المختارة غير مدعومة.", unsupported.Message);
            Assert.Single(_server.Requests);
        }
    }
}
