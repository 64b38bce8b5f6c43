/*
 * Builds a right-to-left subscription window whose constructor wires every control to local
 * functions that share captured state: the loaded plans, the current total, the chosen receipt
 * path, a busy flag and the LocalState kept for this device's binding. Every network action goes
 * through Run. Run shows a validation message instead of running when one is given; otherwise it
 * disables the buttons and turns any exception into the status text. On load the window fetches
 * the plan catalog and then the subscription status. The trial path ends in ApplyAsync, which is
 * also handed to ExistingSubscriptionForm. Name, email and booking number are saved through
 * StateStore, so they are filled in again on the next start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Renterix.Licensing;

namespace ValviVex
{
    sealed class MainForm : Form
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// This is a field and not a local because ApplyAsync writes to it outside the constructor.
        /// </summary>
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoSize = false };

        public MainForm()
        {
            Text = "ValviVex - اشتراكات رينتركس"; Font = new Font("Segoe UI", 11); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(720, 780);
            var client = new PortalClient();
            // The fingerprint is sent with every portal call and also selects which saved
            // LocalState is loaded.
            string hwid = DeviceIdentity.GetWindowsFingerprint();
            LocalState state = StateStore.Load(DeviceIdentity.GetDeviceBinding(hwid));
            var plans = new List<PortalPlan>();
            // Holds the amount sent with a booking. It drops back to the plan price whenever the
            // plan or the coupon text changes, so an edited coupon must be checked again before
            // its discount counts.
            decimal total = 0;
            string receipt = "";

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each call appends a caption and its control at row index RowCount and then
            // increments it, so the order of the Row calls is the order on screen.
            void Row(string caption, Control control, float height = 36)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); control.Dock = DockStyle.Fill;
                layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill }, 0, layout.RowCount); layout.Controls.Add(control, 1, layout.RowCount); layout.RowCount++;
            }
            var product = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, RightToLeft = RightToLeft.No };
            product.Items.AddRange(new object[] { "RENTERIX-BEAM", "RENTERIX-QS" }); product.SelectedIndex = 0;
            var name = new TextBox { MaxLength = 100, Text = state.Name ?? "" };
            var email = new TextBox { RightToLeft = RightToLeft.No, MaxLength = 200, Text = state.Email ?? "" };
            var planList = new ListBox { IntegralHeight = false };
            var coupon = new TextBox { RightToLeft = RightToLeft.No, MaxLength = 50 };
            var totalLabel = new Label();
            var wallet = new TextBox { RightToLeft = RightToLeft.No, MaxLength = 20 };
            var chooseReceipt = new Button { Text = "اختيار صورة إيصال التحويل…" };
            // A saved booking number is shown only when it is positive; 0 means none was ever
            // stored.
            var booking = new TextBox { RightToLeft = RightToLeft.No, MaxLength = 10, Text = state.BookingNumber > 0 ? state.BookingNumber.ToString(CultureInfo.InvariantCulture) : "" };
            var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 100 };
            Row("البرنامج", product); Row("الاسم", name); Row("البريد الإلكتروني", email); Row("خطط الاشتراك", planList, 130);
            Row("كود الخصم", coupon); Row("الإجمالي", totalLabel); Row("رقم المحفظة", wallet); Row("إيصال التحويل", chooseReceipt);
            Row("رقم الحجز", booking); Row("الباسورد", password);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var trial = new Button { Text = "تجربة مجانية", AutoSize = true };
            var check = new Button { Text = "حالة الاشتراك", AutoSize = true };
            var checkCoupon = new Button { Text = "تحقق من الكوبون", AutoSize = true };
            var subscribe = new Button { Text = "اشترك الآن", AutoSize = true, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var existing = new Button { Text = "لدي اشتراك بالفعل", AutoSize = true };
            var resources = new Button { Text = "موارد الحجز", AutoSize = true };
            buttons.Controls.AddRange(new Control[] { trial, check, checkCoupon, subscribe, existing, resources });
            // The button strip and the status label each span both columns, and the status row
            // takes whatever height is left.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); layout.Controls.Add(buttons, 0, layout.RowCount); layout.SetColumnSpan(buttons, 2); layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.Controls.Add(status, 0, layout.RowCount); layout.SetColumnSpan(status, 2); layout.RowCount++;
            Controls.Add(layout);

            bool busy = false;
            // Closing is refused while an action is awaiting, so the form is not disposed under a
            // running request.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            // A call made while busy is dropped silently. A non-null problem is only displayed.
            // Otherwise the action runs, and the finally block re-enables the buttons even when it
            // throws, with the exception's message left in the status label.
            async Task Run(string problem, string working, Func<Task> action)
            {
                if (busy) return;
                if (problem != null) { status.Text = problem; return; }
                busy = true; buttons.Enabled = false; status.Text = working;
                try { await action(); }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { busy = false; buttons.Enabled = true; }
            }
            // The plans list and planList are filled in the same loop on load, so their indexes
            // match; the result is null while nothing is selected.
            PortalPlan Plan() => planList.SelectedIndex >= 0 ? plans[planList.SelectedIndex] : null;
            string NeedContact() => string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(email.Text) ? "اكتب الاسم والبريد الإلكتروني." : null;
            void Remember() { state.Name = name.Text.Trim(); state.Email = email.Text.Trim(); StateStore.Save(state); }
            // The "0.##" format drops trailing zeros, so 1875 shows as "1875" and 1875.5 as
            // "1875.5".
            void SetTotal(decimal value) { total = value; totalLabel.Text = total.ToString("0.##", CultureInfo.InvariantCulture); }
            EventHandler resetTotal = (_, __) => SetTotal(Plan()?.Price ?? 0);
            planList.SelectedIndexChanged += resetTotal; coupon.TextChanged += resetTotal;
            async Task ShowStatus()
            {
                // Tokens from both product key files are sent whichever product is selected; a
                // missing file contributes an empty string.
                PortalAccessResponse r = await client.GetStatusAsync((string)product.SelectedItem, hwid, LicenseCredentialReader.ReadToken(LicenseClient.FileName("RENTERIX-BEAM")), LicenseCredentialReader.ReadToken(LicenseClient.FileName("RENTERIX-QS")));
                status.Text = r.Message + (r.ExpiresAt.HasValue ? "\nينتهي الاشتراك في: " + r.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            }

            Load += async (_, __) => await Run(null, "جارٍ تحميل خطط الاشتراك…", async () =>
            {
                CatalogResponse catalog = await client.GetCatalogAsync();
                // A reply with no Plans list is treated as an empty catalog.
                plans.AddRange(catalog.Plans ?? new List<PortalPlan>());
                foreach (PortalPlan p in plans) planList.Items.Add(p.Name + " - " + p.Duration + " - " + p.Price.ToString("0.##", CultureInfo.InvariantCulture));
                await ShowStatus();
            });
            check.Click += async (_, __) => await Run(null, "جارٍ التحقق من حالة الاشتراك…", ShowStatus);
            trial.Click += async (_, __) => await Run(NeedContact(), "جارٍ تجهيز التجربة المجانية…", async () =>
            {
                // Contact details are saved before the request, so they survive a trial request
                // that fails.
                Remember();
                await ApplyAsync(await client.StartTrialAsync(name.Text.Trim(), email.Text.Trim(), (string)product.SelectedItem, hwid));
            });
            checkCoupon.Click += async (_, __) => await Run(Plan() == null ? "اختر خطة الاشتراك أولًا." : string.IsNullOrWhiteSpace(coupon.Text) ? "اكتب كود الخصم." : null, "جارٍ التحقق من الكوبون…", async () =>
            {
                PortalPlan plan = Plan();
                CouponValidationResponse r = await client.ValidateCouponAsync(coupon.Text.Trim(), plan.Duration);
                // With a valid 25 percent coupon on a 2500 plan: 2500 * 75 / 100 = 1875, rounded
                // to 2 decimals. An invalid coupon resets the total to the full price.
                SetTotal(r.Valid ? Math.Round(plan.Price * (100 - r.DiscountPercent) / 100, 2) : plan.Price); status.Text = r.Message;
            });
            chooseReceipt.Click += (_, __) =>
            {
                using (var dialog = new OpenFileDialog { Filter = "الصور|*.png;*.jpg;*.jpeg;*.bmp|كل الملفات|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { receipt = dialog.FileName; chooseReceipt.Text = Path.GetFileName(receipt); }
            };
            // Checks run in order: plan, then name and email, then wallet, then receipt, and the
            // first failing check becomes the message shown.
            subscribe.Click += async (_, __) => await Run(Plan() == null ? "اختر خطة الاشتراك أولًا." : NeedContact()
                ?? (string.IsNullOrWhiteSpace(wallet.Text) ? "اكتب رقم المحفظة التي حوّلت منها." : receipt.Length == 0 ? "اختر صورة إيصال التحويل." : null), "جارٍ إرسال طلب الاشتراك…", async () =>
            {
                Remember();
                // The total sent is whatever is displayed, which is the full price unless the
                // coupon was checked after the last edit; the coupon text goes untrimmed.
                BookingResponse r = await client.SubmitBookingAsync(name.Text.Trim(), email.Text.Trim(), wallet.Text.Trim(), Plan(), coupon.Text, total, receipt, hwid);
                // Only the booking number is stored. The password appears once in the status text
                // and must be typed into the password box later.
                state.BookingNumber = r.BookingNumber; StateStore.Save(state); booking.Text = r.BookingNumber.ToString(CultureInfo.InvariantCulture);
                status.Text = r.Message + "\nرقم الحجز: " + r.BookingNumber + "\nالباسورد: " + r.Password + "\nاحتفظ بهما لتفعيل اشتراكك.";
            });
            // This dialog is opened directly, not through Run, so the busy flag and the disabled
            // buttons do not apply while it is open.
            existing.Click += (_, __) => { if (busy) return; using (var form = new ExistingSubscriptionForm(client, hwid, ApplyAsync)) form.ShowDialog(this); };
            // NumberStyles.None accepts digits only, so "1001" parses while "+5" and "-5" fail,
            // and "0" is rejected by id <= 0. The action only runs after a successful parse, so
            // the captured id is always valid there.
            resources.Click += async (_, __) => await Run(!int.TryParse(booking.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0 || string.IsNullOrWhiteSpace(password.Text)
                ? "اكتب رقم الحجز والباسورد بصورة صحيحة." : null, "جارٍ جلب موارد الحجز…", async () =>
            {
                state.BookingNumber = id; StateStore.Save(state);
                status.Text = (await client.GetBookingResourcesAsync(id, password.Text.Trim(), hwid)).Message;
            });
        }

        /// <summary>
        /// For each product, nothing happens when the reply has neither a token nor an activation
        /// code. Otherwise both values are written atomically as JSON, with null stored as "", and
        /// LicenseClient.EnsureAsync re-checks that product. For example, a reply with only a Beam
        /// token writes a Beam file whose ActivationCode is "" and skips QS. Each product's status
        /// is then appended to the message.
        /// </summary>
        internal async Task ApplyAsync(PortalAccessResponse r)
        {
            string shown = r.Message;
            foreach (string product in new[] { "RENTERIX-BEAM", "RENTERIX-QS" })
            {
                string token = product == "RENTERIX-QS" ? r.RenterixQsToken : r.RenterixBeamToken, code = product == "RENTERIX-QS" ? r.RenterixQsActivationCode : r.RenterixBeamActivationCode;
                if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(code)) continue;
                LicenseClient.AtomicSave(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LicenseClient.FileName(product)), Json.Serialize(new { Token = token ?? "", ActivationCode = code ?? "" }));
                LicenseResult result = await LicenseClient.EnsureAsync(product, DeviceIdentity.Snapshot, true);
                shown += "\n" + product + ": " + result.Status;
            }
            status.Text = shown;
        }
    }
}
