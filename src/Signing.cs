using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BRANELIA
{
    /// <summary>
    /// The x-branelia-client-sig header sent on the websocket handshake and on every REST call:
    /// "T.H", where T is the Unix time in whole seconds on the server's clock as last learned from
    /// a Date header, and H the lowercase hex HMAC-SHA256 of T keyed with the API key.
    /// </summary>
    static class Signing
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Server time minus local UTC time; zero until a reply brings a Date header.
        static TimeSpan _offset = TimeSpan.Zero;

        public static string Header(string apiKey)
        {
            long t = (long)Math.Floor((DateTime.UtcNow + _offset - Epoch).TotalSeconds);
            string ts = t.ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder(ts).Append('.');
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(apiKey)))
            {
                foreach (byte b in mac.ComputeHash(Encoding.UTF8.GetBytes(ts)))
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static void NoteServerDate(string dateHeader)
        {
            // A missing or unreadable header keeps the offset already learned.
            DateTime server;
            if (string.IsNullOrEmpty(dateHeader)) return;
            if (!DateTime.TryParseExact(dateHeader, "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out server)) return;
            _offset = server - DateTime.UtcNow;
        }
    }
}
