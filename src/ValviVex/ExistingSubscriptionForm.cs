/*
 * Modal dialog that activates an existing booking: it reads a booking number and password, sends
 * them with the machine's hardware id through the portal client, and passes the reply to the
 * caller's apply callback. A shared busy flag, set while the request runs, blocks repeated clicks
 * and any attempt to close the dialog. On success it shows the server's message and closes with an
 * OK result; on failure it shows the exception text and unlocks the inputs so the user can retry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

namespace ValviVex
{
    sealed class ExistingSubscriptionForm : Form
    {
        public ExistingSubscriptionForm(PortalClient client, string hwid, Func<PortalAccessResponse, System.Threading.Tasks.Task> apply)
        {
            Text = "لدي اشتراك بالفعل"; Font = new Font("Segoe UI", 12); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(530, 375); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var number = new TextBox { Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, MaxLength = 10 };
            var password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 100 };
            var activate = new Button { Text = "تأكيد الحجز وتفعيل البرامج", Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var status = new Label { Dock = DockStyle.Fill, AutoSize = false };
            layout.Controls.Add(new Label { Text = "اكتب رقم الحجز والباسورد اللذين استلمتهما عند الشراء. سيتم تفعيل بيم أو كيو إس أو الاثنين حسب حجزك، دون شراء جديد.", Dock = DockStyle.Fill }, 0, 0);
            layout.Controls.Add(new Label { Text = "رقم الحجز", Dock = DockStyle.Fill }, 0, 1); layout.Controls.Add(number, 0, 2);
            layout.Controls.Add(new Label { Text = "الباسورد", Dock = DockStyle.Fill }, 0, 3); layout.Controls.Add(password, 0, 4); layout.Controls.Add(activate, 0, 5); layout.Controls.Add(status, 0, 6);
            Controls.Add(layout); AcceptButton = activate;
            bool busy = false;
            // Cancels every close request, including the title-bar button, while an activation is
            // in flight.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            activate.Click += async (_, __) =>
            {
                if (busy) return;
                // NumberStyles.None accepts digits only, with no sign or separators. Ten digits
                // fit MaxLength, but "9999999999" overflows int and fails to parse. Zero is
                // rejected by the id check.
                if (!int.TryParse(number.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0 || string.IsNullOrWhiteSpace(password.Text)) { status.Text = "اكتب رقم الحجز والباسورد بصورة صحيحة."; return; }
                busy = true; number.Enabled = password.Enabled = activate.Enabled = false; status.Text = "جارٍ التحقق من الحجز وتجهيز الرخص…";
                try
                {
                    // The password is trimmed before it is sent. The whitespace check above
                    // already rejects a blank one.
                    PortalAccessResponse response = await client.ActivateBookingAsync(id, password.Text.Trim(), hwid);
                    await apply(response); password.Clear();
                    MessageBox.Show(response.Message + "\n\nلو الكاد مفتوح، أغلقه وافتحه مرة أخرى لتحميل الرخصة.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Busy is cleared before Close, because otherwise the FormClosing handler
                    // would cancel the dialog's own close.
                    busy = false;
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { status.Text = "لم يكتمل التفعيل."; MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { busy = false; number.Enabled = password.Enabled = activate.Enabled = true; }
            };
        }
    }
}
