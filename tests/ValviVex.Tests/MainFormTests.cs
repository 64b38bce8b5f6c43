/*
 * Checks that ApplyAsync writes key files that LicenseCredentialReader reads back, with absent
 * values stored as empty strings, and that StateStore keeps saved state separate for each device
 * binding. TestProfile's throwaway home keeps these files out of the real profile.
 */
using System.Threading.Tasks;
using Xunit;

namespace ValviVex.Tests
{
    public class MainFormTests
    {
        [Fact]
        public async Task ApplyWritesKeyFilesThatTheReaderReadsBack()
        {
            using (var form = new MainForm())
                await form.ApplyAsync(new PortalAccessResponse { Message = "تم", RenterixBeamToken = "beam-token", RenterixQsActivationCode = "qs-code" });
            // These names are what the test expects LicenseClient.FileName to give for each
            // product.
            Assert.Equal("beam-token", LicenseCredentialReader.ReadToken("Renterix_BEAM_License.key"));
            Assert.Equal("", LicenseCredentialReader.ReadActivationCode("Renterix_BEAM_License.key"));
            Assert.Equal("qs-code", LicenseCredentialReader.ReadActivationCode("Renterix_QS_License.key"));
            Assert.Equal("", LicenseCredentialReader.ReadToken("missing.key"));
        }

        [Fact]
        public void StateIsKeptPerDeviceBinding()
        {
            StateStore.Save(new LocalState { DeviceBinding = "A", Name = "أحمد", BookingNumber = 1001 });
            Assert.Equal(1001, StateStore.Load("A").BookingNumber);
            LocalState other = StateStore.Load("B");
            // An unknown binding gives fresh state carrying that binding, with no name and booking
            // number 0.
            Assert.Equal(("B", null, 0), (other.DeviceBinding, other.Name, other.BookingNumber));
        }
    }
}
