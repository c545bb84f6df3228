/*
 * Checks out an .ai item from the ConnectorService stub over REST with Basic sign-in, then checks
 * it in, which sends page images and a thumbnail through UploadImage. The stub's index.jsonl, read
 * by Received, records each completed image in arrival order. GDPictureHelper's private static
 * licenseRegistered flag is set by reflection around each check-in and reset in finally, because
 * it is process-wide. Without the flag, check-in stops with the licence message logged and nothing
 * sent. With it, the tests check the order and contents of what arrives, including a large noisy
 * page that has to be joined back whole.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using AvaloniaCrossPlatform.Models;
using AvaloniaCrossPlatform.ViewModels;
using SkiaSharp;
using Xunit;
using static QuariTro.IAuthenticationSettings.AuthorizationType;
using static QuariTro.IWebServiceSettings.WebServiceProtocol;

namespace QuariTro.Tests
{
    /// <summary>
    /// Check-in of an .ai file: page images and thumbnail, behind the imaging licence check.
    /// </summary>
    public class ImageTests
    {
        private const string Guid = "66666666-7777-8888-9999-000000000000";

        /// <summary>
        /// If the type or field is renamed, GetType or GetField gives null and the class's static
        /// initialisation fails, so every test here fails.
        /// </summary>
        private static readonly FieldInfo licenseRegistered = typeof(QuarevelContentMgt).Assembly
            .GetType("QuariTro.GDPictureHelper").GetField("licenseRegistered", BindingFlags.NonPublic | BindingFlags.Static);

        private static async Task<(MainViewModel vm, QuarevelItem row)> CheckOut(ConnectorStandIn service)
        {
            var vm = service.Connect(REST, Basic);
            vm.HandleArgs([$"quarevel:?action=checkout&guid={Guid}"]);
            var row = await TestProfile.Row(vm, Guid, "CheckedOut", "Error");
            Assert.Equal("CheckedOut", row.Status);
            return (vm, row);
        }

        private static List<JsonObject> Received(ConnectorStandIn service)
        {
            string index = Path.Combine(service.Images, "index.jsonl");
            // A missing index means no image was completed. Each line is one image, written only
            // after all of its parts have arrived.
            return File.Exists(index) ? File.ReadAllLines(index).Select(l => JsonNode.Parse(l).AsObject()).ToList() : [];
        }

        private static async Task<QuarevelItem> CheckInBehindLicenceCheck(MainViewModel vm, QuarevelItem row)
        {
            // The flag is static, so finally resets it even when the check-in or the wait throws.
            // This keeps it from leaking into later tests.
            licenseRegistered.SetValue(null, true);
            try
            {
                ((ICommand)vm.ContextMenuCheckInCommand).Execute(new List<QuarevelItem> { row });
                return await TestProfile.Row(vm, Guid, "CheckedIn", "Error");
            }
            finally
            {
                licenseRegistered.SetValue(null, false);
            }
        }

        [AvaloniaFact]
        public async Task CheckInStopsAtLicenceCheckWithoutKey()
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "leaflet.ai", null, ("Front", "*Front*", true)));
            File.Copy(Path.Combine(ConnectorStandIn.RepositoryRoot, "stubs", "ConnectorService", "storage", "leaflet.ai"), Path.Combine(service.Storage, "leaflet.ai"));
            var (vm, row) = await CheckOut(service);
            // logStart is the log's length before check-in, so only text appended by this check-in
            // is searched, not the same message left by an earlier test.
            string log = (string)typeof(QuarevelLogger).GetField("logFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            ((ICommand)vm.ContextMenuCheckInCommand).Execute(new List<QuarevelItem> { row });

            string written = "";
            // Polls up to 200 times at 50 ms intervals, about 10 seconds, reading only the bytes
            // past logStart.
            for (int i = 0; i < 200 && !written.Contains("GDP_LICENSE_KEY missing."); i++)
            {
                await Task.Delay(50);
                written = File.Exists(log) ? Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)logStart).ToArray()) : "";
            }
            Assert.Contains("GDP_LICENSE_KEY missing.", written);
            row = await TestProfile.Row(vm, Guid, "Error", "CheckedIn");
            Assert.Equal(("Error", "GDP_LICENSE_KEY missing."), (row.Status, row.Information));
            // The licence stop happens before any image is sent, so nothing reached the service.
            Assert.Empty(Received(service));
        }

        [AvaloniaFact]
        public async Task CheckInSendsMatchedPagesThenThumbnail()
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "leaflet.ai", null, ("Front", "*Front*", true), ("Back", "*Back*", false)));
            File.Copy(Path.Combine(ConnectorStandIn.RepositoryRoot, "stubs", "ConnectorService", "storage", "leaflet.ai"), Path.Combine(service.Storage, "leaflet.ai"));
            var (vm, row) = await CheckOut(service);

            row = await CheckInBehindLicenceCheck(vm, row);

            Assert.Equal("CheckedIn", row.Status);
            var received = Received(service);
            // The matched pages arrive in the item's page order, followed by a single image
            // identified as "thumbnail".
            Assert.Equal(["*Front*", "*Back*", "thumbnail"], received.Select(r => (string)r["identifier"]));
            // Trim allows for whitespace around the page text that is sent.
            Assert.Equal("Front", ((string)received[0]["pagetext"]).Trim());
            Assert.Equal("Back", ((string)received[1]["pagetext"]).Trim());
            using var thumbnail = SKBitmap.Decode((string)received[2]["file"]);
            // A range of 238 to 240 on each side tolerates rounding when scaling. The corner pixel
            // must be fully transparent.
            Assert.InRange(thumbnail.Width, 238, 240);
            Assert.InRange(thumbnail.Height, 238, 240);
            Assert.Equal(0, thumbnail.GetPixel(0, 0).Alpha);
            Assert.NotNull(SKBitmap.Decode((string)received[0]["file"]));
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"))).AsArray().Single();
            // The contents file saved by the app records the thumbnail under
            // CheckOutFolder/thumbs, named after the file with "_thumb.png".
            Assert.Equal(Path.Combine(profile.CheckOutFolder, "thumbs", "leaflet_thumb.png"), (string)saved["Thumbnail"]);
        }

        [AvaloniaFact]
        public async Task LargeImageGoesInChunksThatJoinBack()
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "noise.ai", null, ("Noise", "*Noise*", true)));
            // Random pixels compress poorly, so the page gives a large PNG. The base64 length
            // check below, over 2,000,000 characters, confirms that the image was that large.
            File.WriteAllBytes(Path.Combine(service.Storage, "noise.ai"), NoisePdf("Noise"));
            var (vm, row) = await CheckOut(service);

            row = await CheckInBehindLicenceCheck(vm, row);

            Assert.Equal("CheckedIn", row.Status);
            byte[] joined = File.ReadAllBytes((string)Received(service).First(r => (string)r["identifier"] == "*Noise*")["file"]);
            Assert.True(Convert.ToBase64String(joined).Length > 2_000_000);
            // A file in thumbs that is byte-identical to the joined image shows that the service
            // put every part back in order, with none lost.
            Assert.Contains(Directory.GetFiles(Path.Combine(profile.CheckOutFolder, "thumbs")), f => File.ReadAllBytes(f).SequenceEqual(joined));
        }

        /// <summary>
        /// A one-page PDF: random pixels over the whole page, and a line of text.
        /// </summary>
        private static byte[] NoisePdf(string text)
        {
            const int size = 500;
            var pixels = new byte[size * size * 3];
            // The fixed seed gives the same 500 × 500 × 3 = 750,000 RGB bytes on every run.
            new Random(1).NextBytes(pixels);
            // The cm operator scales the image over the whole 300 × 300 page, then Helvetica 24
            // draws the text at (20, 20). The text sits in a PDF literal string unescaped, so it
            // must not hold unbalanced parentheses or backslashes.
            string content = $"q 300 0 0 300 0 0 cm /Im1 Do Q BT /F1 24 Tf 20 20 Td ({text}) Tj ET";
            var objects = new List<byte[]>
            {
                Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
                Encoding.ASCII.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
                Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Resources << /Font << /F1 5 0 R >> /XObject << /Im1 6 0 R >> >> /Contents 4 0 R >>"),
                Encoding.ASCII.GetBytes($"<< /Length {content.Length} >>\nstream\n{content}\nendstream"),
                Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"),
                Encoding.ASCII.GetBytes($"<< /Type /XObject /Subtype /Image /Width {size} /Height {size} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length {pixels.Length} >>\nstream\n")
                    .Concat(pixels).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray()
            };
            using var pdf = new MemoryStream();
            void Write(string s) => pdf.Write(Encoding.ASCII.GetBytes(s));
            Write("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The xref table needs each object's byte offset, taken just before its "n 0 obj"
                // line. The first object starts at 9, right after the 9-byte "%PDF-1.4\n".
                offsets.Add(pdf.Position);
                Write($"{i + 1} 0 obj\n");
                pdf.Write(objects[i]);
                Write("\nendobj\n");
            }
            long xref = pdf.Position;
            // Entry 0 is the required free-list head. Each entry is exactly 20 bytes: a 10-digit
            // offset, space, 5-digit generation, space, type letter, space and newline.
            Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                Write($"{offset:D10} 00000 n \n");
            // /Size counts the free entry too, giving 7 for six objects. startxref holds the byte
            // offset of the "xref" keyword, taken from pdf.Position before it was written.
            Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return pdf.ToArray();
        }
    }
}
