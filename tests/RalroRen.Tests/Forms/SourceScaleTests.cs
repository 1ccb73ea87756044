using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// PobierzWage on a sales line: the scale on the configured COM port is asked with ENQ and the
// first number of its answer line is the weight in kilograms.
public sealed class SourceScaleTests
{
    private static decimal Read(int port, string answer) => SourceScale.Read(
        new DevicePreferenceValue { ScalePort = port }, default, (asked, request, _) =>
        {
            Assert.Equal(3, asked);
            Assert.Equal([0x05], request);
            return Encoding.ASCII.GetBytes(answer);
        });

    [Fact]
    public void TheWeightIsTheFirstNumberTheScaleAnswers()
    {
        Assert.Equal(1.25m, Read(3, "ST,GS,  1,250 kg 2\r\n"));
        Assert.Equal("scale_answer", Assert.Throws<ApiException>(() => Read(3, "ERR\r\n")).Code);
        Assert.Equal("scale_missing", Assert.Throws<ApiException>(() => Read(0, "1.0")).Code);
    }
}
