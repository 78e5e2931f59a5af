/*
 * Builds a Wi-Fi guest pass from a network name and password. Payload produces the Wi-Fi QR text,
 * Qr renders it into a centered square bitmap, and Card and Html wrap that bitmap in a printable
 * image or a standalone web page with localized header and footer text. Every rendering path goes
 * through Payload, so invalid input fails with ArgumentException before anything is drawn.
 * WhatsAppUrl only builds a share link with a localized message carrying the network name, not the
 * password.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CyleTix.ModernUI.Localization;
using QRCoder;

namespace CyleTix.ModernUI.Engine
{
    internal static class GuestWifiPass
    {
        /// <summary>
        /// Produces the common Wi-Fi QR string. T is WPA when a password is given and nopass when
        /// it is empty, S and P carry the escaped values, and a double semicolon ends it. For ssid
        /// "Cafe;1" and an empty password the result is WIFI:T:nopass;S:Cafe\;1;P:;;.
        /// </summary>
        public static string Payload(string ssid, string password)
        {
            // Backslash is escaped first so the backslashes added for semicolon, comma, colon and
            // quote are not doubled again; reversing the order would turn ";" into "\\;".
            static string Escape(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:").Replace("\"", "\\\"");
            // The name must be non-blank, at most 32 bytes in UTF-8 (16 two-byte characters
            // already fill it), and free of control characters. The password is only checked for
            // control characters, and its length is not limited here.
            if (string.IsNullOrWhiteSpace(ssid) || System.Text.Encoding.UTF8.GetByteCount(ssid) > 32 || ssid.Any(char.IsControl) || password.Any(char.IsControl)) throw new ArgumentException("Invalid Wi-Fi input");
            return $"WIFI:T:{(password.Length == 0 ? "nopass" : "WPA")};S:{Escape(ssid)};P:{Escape(password)};;";
        }
        public static Bitmap Qr(string ssid, string password, int size)
        {
            using var generator = new QRCodeGenerator();
            // Error correction level Q is requested; a longer payload yields a larger matrix and
            // so smaller modules at the same pixel size.
            using var data = generator.CreateQrCode(Payload(ssid, password), QRCodeGenerator.ECCLevel.Q);
            var modules = data.ModuleMatrix.Count;
            // Each module is a square of size / modules pixels, rounded down, and the leftover is
            // split as an equal margin. For size 330 and a 29-row matrix, module is 11, the code
            // covers 319 pixels and offset is (330 - 319) / 2 = 5.
            var module = size / modules;
            // Throws when the matrix has more rows than size has pixels, since each module would
            // be zero pixels wide.
            if (module < 1) throw new ArgumentException("QR preview too small");
            // The caller owns and must dispose the returned bitmap; the generator, QR data and
            // Graphics are released on return.
            var bitmap = new Bitmap(size, size);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.White);
            var offset = (size - modules * module) / 2;
            for (var y = 0; y < modules; y++)
                for (var x = 0; x < modules; x++)
                    if (data.ModuleMatrix[y][x]) g.FillRectangle(Brushes.Black, offset + x * module, offset + y * module, module, module);
            return bitmap;
        }
        public static Bitmap Card(string ssid, string password)
        {
            // Fixed 520 by 640 card with a header band, a thin strip under it, the network name, a
            // 330 pixel QR and a footer. Drawn at x 95, the QR leaves 95 pixels on each side, and
            // ending at y 538 it stays above the footer box that starts at 556.
            var card = new Bitmap(520, 640);
            using var g = Graphics.FromImage(card);
            g.Clear(Color.White);
            using var ink = new SolidBrush(Color.FromArgb(15, 33, 61));
            using var muted = new SolidBrush(Color.FromArgb(15, 135, 99));
            g.FillRectangle(ink, 0, 0, 520, 118);
            g.FillRectangle(muted, 0, 118, 520, 5);
            using var title = new Font("Segoe UI", 17, FontStyle.Bold);
            using var nameFont = new Font("Segoe UI", 14F);
            using var small = new Font("Segoe UI", 12F);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(L.T("wifi.pass.header"), title, Brushes.White, new RectangleF(24, 12, 472, 94), center);
            // The password is never drawn as text on the card; it is only inside the QR code.
            g.DrawString(ssid, nameFont, ink, new RectangleF(24, 132, 472, 74), center);
            using var qr = Qr(ssid, password, 330);
            g.DrawImageUnscaled(qr, 95, 208);
            g.DrawString(L.T("wifi.pass.footer"), small, ink, new RectangleF(36, 556, 448, 66), center);
            return card;
        }
        /// <summary>
        /// Only the network name goes into the localized message, and EscapeDataString makes the
        /// whole message safe as a query value.
        /// </summary>
        public static string WhatsAppUrl(string ssid) => "https://web.whatsapp.com/send?text=" + Uri.EscapeDataString(L.T("wifi.share.message", ssid));
        public static string Html(string ssid, string password)
        {
            // Every text inserted into the markup goes through HTML encoding, including the
            // localized strings, so a network name containing angle brackets or quotes cannot
            // break the page.
            string E(string text) => System.Net.WebUtility.HtmlEncode(text);
            using var qr = Qr(ssid, password, 330);
            using var stream = new MemoryStream();
            // The QR is embedded as a base64 PNG data URI, so the page needs no separate image
            // file.
            qr.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // The password paragraph starts hidden and the first button toggles it. Print styles
            // hide both buttons and avoid splitting the pass across pages, and pixelated rendering
            // keeps the scaled QR sharp.
            return "<!doctype html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>" + E(L.T("wifi.pass.header")) + "</title><style>body{margin:0;padding:24px;background:#edf2f7;font:18px Segoe UI;text-align:center;color:#10213d}.pass{max-width:520px;margin:auto;background:white;border-top:8px solid #13875f;padding:28px;box-sizing:border-box}h1{font-size:24px}h2{overflow-wrap:anywhere}img{width:330px;max-width:100%;image-rendering:pixelated}button{padding:12px;margin:12px;background:#10213d;color:white;border:0;border-radius:8px}#password{overflow-wrap:anywhere}@media print{body{padding:0;background:white}button{display:none}.pass{border:2px solid #10213d;break-inside:avoid}}</style></head><body><main class='pass'><h1>" + E(L.T("wifi.pass.header")) + "</h1><h2>" + E(ssid) + "</h2><img alt='Wi-Fi QR' src='data:image/png;base64," + Convert.ToBase64String(stream.ToArray()) + "'><p>" + E(L.T("wifi.pass.footer")) + "</p><button onclick=\"document.getElementById('password').hidden=!document.getElementById('password').hidden\">" + E(L.T("wifi.password.toggle")) + "</button><p id='password' hidden>" + E(password) + "</p><button onclick='window.print()'>" + E(L.T("wifi.print.button")) + "</button></main></body></html>";
        }
    }
}
