using System.Net;
using System.Net.Sockets;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Printing;

namespace RalroRen.Tests.Runtime;

// Label printers take ZPL: PrepareZPL builds the label of a code, PrintMultiZPL sends the bytes
// to the printer's host:port, here a loopback listener.
public sealed class ZplPrintingTests
{
    private static string Base64(string text) => Convert.ToBase64String(Encoding.ASCII.GetBytes(text));

    [Fact]
    public async Task SendsTheLabelBytesWholeToThePrinter()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            // CopyToAsync reads until the sender closes, so the assertion holds only if Send
            // writes everything and then closes.
            await client.GetStream().CopyToAsync(bytes);
            return Encoding.ASCII.GetString(bytes.ToArray());
        });
        var label = "^XA^FO40,40^FDFV 1/2026^FS^XZ";

        // Read takes the host:port and the Base64 label bytes.
        await SourceZplPrinter.LoopbackOnly.Send(
            SourceZplPrinter.Read([$"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", Base64(label)]), default);

        Assert.Equal(label, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        listener.Stop();
    }

    [Fact]
    public async Task APrinterThatDoesNotAnswerIsReportedAsNotConnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port with nothing behind it, so the connect fails.
        listener.Stop();

        var error = await Assert.ThrowsAsync<ApiException>(() =>
            SourceZplPrinter.LoopbackOnly.Send(SourceZplPrinter.Read([$"127.0.0.1:{port}", Base64("^XA^XZ")]), default));

        Assert.Equal("source_zpl_connect", error.Code);
    }

    [Fact]
    public void AnEanLabelCarriesTheCheckedCodeAndTheDescriptionLines()
    {
        // The arguments are the Base64 code, the Base64 description and the code type. Only the
        // value "Mleko" of the description is printed.
        var zpl = SourceZpl.Generate([Base64("5901234123457"), Base64("nazwa=Mleko;0;cena=3.50"), "ean13"]);

        Assert.StartsWith("^XA\n^PW321\n^LL642\n", zpl);
        // ^FH_ makes "_" the hex escape, so field text is sent as hex and cannot inject ZPL
        // commands.
        Assert.Contains("^BEN,160,Y,N\n^FH_^FD_35_39_30_31_32_33_34_31_32_33_34_35_37^FS\n", zpl);
        Assert.Contains("^FO40,290\n^A0N,20,20\n^FH_^FD_4D_6C_65_6B_6F^FS\n^FO40,360\n", zpl);
        Assert.EndsWith("^PQ1\n^XZ", zpl);
        // The last digit 8 is not the EAN-13 check digit of the first twelve, so the label is
        // refused.
        Assert.Equal("zpl_arguments", Assert.Throws<ApiException>(() =>
            SourceZpl.Generate([Base64("5901234123458"), "", "ean13"])).Code);
    }
}
