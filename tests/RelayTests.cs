using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BRANELIA.Tests
{
    public class RelayTests
    {
        // ============================================================ command line

        [Fact]
        public void HelpExitsZeroAndAMissingKeyExitsTwo()
        {
            using (var help = Proc.Relay("--help"))
            {
                Assert.Equal(0, help.Exit());
                // --help exits with code 0 and prints the usage.
                Assert.Contains("BRANELIARelay.exe --key=YOUR_API_KEY", help.Output);
            }
            using (var bare = Proc.Relay("--port=1"))
            {
                // A missing key exits with code 2 and prints the error followed by the usage.
                Assert.Equal(2, bare.Exit());
                Assert.Contains("ERROR: --key is required.", bare.Output);
                Assert.Contains("BRANELIARelay.exe --key=YOUR_API_KEY", bare.Output);
            }
        }

        // ============================================================ signing

        [Fact]
        public void SignatureIsTheHmacOfTheServersTime()
        {
            // The header is "<seconds>.<hmac>", where the HMAC-SHA256 of the seconds text is keyed
            // by the API key and written as lowercase hex.
            string[] sig = Signing.Header("k3y").Split('.');
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes("k3y")))
            {
                string want = BitConverter.ToString(mac.ComputeHash(Encoding.UTF8.GetBytes(sig[0]))).Replace("-", "").ToLowerInvariant();
                Assert.Equal(want, sig[1]);
            }
            // Signing keeps its clock offset in static state, so finally resets it to zero for
            // other tests.
            try
            {
                long before = long.Parse(sig[0], CultureInfo.InvariantCulture);
                Signing.NoteServerDate(DateTime.UtcNow.AddHours(1).ToString("r", CultureInfo.InvariantCulture));
                long ahead = long.Parse(Signing.Header("k3y").Split('.')[0], CultureInfo.InvariantCulture);
                // A server Date an hour ahead shifts the timestamp by 3600 seconds, give or take 2
                // for elapsed time.
                Assert.InRange(ahead - before, 3598, 3602);
                // An unreadable or null date keeps the last offset.
                Signing.NoteServerDate("not a date");
                Signing.NoteServerDate(null);
                long kept = long.Parse(Signing.Header("k3y").Split('.')[0], CultureInfo.InvariantCulture);
                Assert.InRange(kept - ahead, 0, 2);
            }
            finally { Signing.NoteServerDate(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)); }
        }
    }
}
