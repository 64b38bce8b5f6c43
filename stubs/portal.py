#!/usr/bin/env python3
"""Stand-in for the Renterix subscription portal and for the licence server, neither of which can be had here.

It is not the real service. It serves the plans and coupons of catalog.json beside it, keeps bookings in memory as
unpaid, issues no trial, subscription or licence, and refuses every lease (POST api/license-v3/lease) with 403.
Usage: python3 stubs/portal.py PORT   (listens on 127.0.0.1)
"""
import json
import os
import secrets
import sys
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json"), encoding="utf-8") as f:
    CATALOG = json.load(f)
BOOKINGS = {}
REQUIRED = ["UserName", "Hwid", "WalletNum", "TotalPrice", "CartJson", "SenderInfo"]


class Portal(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/api/client-portal/catalog":
            return self.answer(200, {"Plans": CATALOG["Plans"]})
        if url.path == "/api/order/check-coupon":
            query = parse_qs(url.query)
            code, duration = query.get("code", [""])[0].strip(), query.get("duration", [""])[0]
            coupon = next((c for c in CATALOG["Coupons"] if c["Code"].upper() == code.upper()), None)
            if coupon is None:
                return self.answer(200, {"Valid": False, "DiscountPercent": 0, "Message": "كود الخصم غير موجود."})
            if duration not in coupon["Durations"]:
                return self.answer(200, {"Valid": False, "DiscountPercent": 0, "Message": "كود الخصم لا يشمل مدة الاشتراك المختارة."})
            return self.answer(200, {"Valid": True, "DiscountPercent": coupon["Percent"], "Message": "تم تطبيق خصم %s%%." % coupon["Percent"]})
        self.answer(404, {"Message": "المسار غير موجود."})

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path == "/api/license-v3/lease":
            return self.answer(403, {"Message": "لا توجد رخصة لهذا الجهاز."})
        if path == "/api/courses/book-cart":
            return self.book(body)
        try:
            request = json.loads(body or b"{}")
        except ValueError:
            return self.answer(400, {"Message": "طلب غير صالح."})
        if path == "/api/client-portal/start-trial":
            return self.answer(403, {"Message": "التجربة المجانية غير متاحة لهذا الجهاز."})
        if path == "/api/client-portal/status":
            return self.answer(200, {"Message": "لا يوجد اشتراك نشط على هذا الجهاز."})
        if path in ("/api/client-portal/activate-booking", "/api/client-portal/booking-resources"):
            booking = BOOKINGS.get(request.get("bookingNumber"))
            if booking is None or booking["Password"] != request.get("password"):
                return self.answer(400, {"Message": "رقم الحجز أو الباسورد غير صحيح."})
            return self.answer(402, {"Message": "الحجز رقم %d في انتظار مراجعة الدفع، وسيُفعَّل بعد تأكيد التحويل." % request["bookingNumber"]})
        self.answer(404, {"Message": "المسار غير موجود."})

    def book(self, body):
        form = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        fields, receipt = {}, b""
        for part in form.iter_parts():
            name = part.get_param("name", header="content-disposition")
            if name == "TransferImg" and part.get_filename():
                receipt = part.get_payload(decode=True)
            elif name:
                fields[name] = part.get_payload(decode=True).decode("utf-8").strip()
        missing = [n for n in REQUIRED if not fields.get(n)] + ([] if receipt else ["TransferImg"])
        if missing:
            return self.answer(400, {"Message": "بيانات الحجز ناقصة: " + "، ".join(missing)})
        number, password = 1001 + len(BOOKINGS), secrets.token_hex(4)
        BOOKINGS[number] = dict(fields, Password=password, Paid=False, ReceiptBytes=len(receipt))
        self.answer(200, {"BookingNumber": number, "Password": password, "Message": "تم استلام طلب الاشتراك وإيصال التحويل، وهو في انتظار مراجعة الدفع."})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Portal).serve_forever()
