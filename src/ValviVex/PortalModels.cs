/*
 * Plain data classes that the portal's JSON replies are deserialized into. PortalAccessResponse
 * carries a token and an activation code per product for MainForm.ApplyAsync; the other classes
 * describe plans, coupon checks, bookings and error messages.
 */
using System;
using System.Collections.Generic;

namespace ValviVex
{
    internal sealed class ErrorResponse { public string Message { get; set; } }

    internal sealed class PortalAccessResponse
    {
        public string Message { get; set; }
        /// <summary>
        /// The client tests expect an ISO date with an offset to arrive here as UTC.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public string RenterixBeamToken { get; set; }
        public string RenterixQsToken { get; set; }
        public string RenterixBeamActivationCode { get; set; }
        public string RenterixQsActivationCode { get; set; }
    }

    internal sealed class CatalogResponse { public List<PortalPlan> Plans { get; set; } }

    internal sealed class PortalPlan
    {
        public string Name { get; set; }
        public string CourseType { get; set; }
        public string Duration { get; set; }
        public decimal Price { get; set; }
    }

    internal sealed class CouponValidationResponse
    {
        public bool Valid { get; set; }
        /// <summary>
        /// This is a percentage: 25 means a quarter off, which is how MainForm applies it.
        /// </summary>
        public decimal DiscountPercent { get; set; }
        public string Message { get; set; }
    }

    internal sealed class BookingResponse
    {
        public int BookingNumber { get; set; }
        public string Password { get; set; }
        public string Message { get; set; }
    }
}
