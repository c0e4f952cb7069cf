/*
 * Checks the NORVETOR driver. Commands are sent only for collect 0 over COM, one per distinct
 * address, about five seconds apart, and RemoveNotifyMethod cancels those still waiting. The tests
 * also cover parsing one fixed reply into two channels, processing by type id, and the framing
 * data for that reply. Commands arrive through the callback into the shared `sent` list, guarded
 * by a lock, and SentCount polls that list with a timeout.
 */
using System.Diagnostics;
using Velbevan.Common.Define;
using Velbevan.Server.MyLibs;
using Xunit;
using static Velbevan.Common.Define.Define;

public class NorvetorTests
{
    /// <summary>
    /// One complete reply frame. The framing test shows its length equals PACKET_SIZE.
    /// </summary>
    static readonly byte[] Reply = Convert.FromHexString("05031C00007530FFFF8AD000015F9004D202370059000C0479022BFF8501C8F3D1");
    /// <summary>
    /// One list instance. The callback checks with Assert.Same that the driver passes this same
    /// list back.
    /// </summary>
    static readonly List<nint> Conns = new List<nint> { 7 };
    readonly List<string> sent = new List<string>();

    /// <summary>
    /// Numbers values from 1 in order, so Args("5", "1") gives 1=5, 2=1.
    /// </summary>
    static List<ArgValueJson> Args(params string[] values) => values.Select((v, i) => new ArgValueJson(i + 1, v)).ToList();

    static string Text(List<ArgValueJson> values) => string.Join(",", values.Select(a => $"{a.id}={a.value}"));

    static DelegateedItem Item(int typeId, params string[] dllArgs) =>
        new DelegateedItem { typeDev = { typeId = typeId }, collectDev = { dllArgs = Args(dllArgs) } };

    /// <summary>
    /// Each address becomes an item with device ids 1=address and 2=1. The callback requires
    /// exactly one command per call and records it as hex.
    /// </summary>
    List<byte[]> Collect(NORVETOR driver, int collectId, DeviceType type, params string[] addresses) =>
        driver.GetCommandMethod(new GetCommandMethodArgs
        {
            collectId = collectId,
            deviceType = type,
            comConnIds = Conns,
            delegateedItems = addresses.Select(a => new DelegateedItem { collectDev = { deviceIds = Args(a, "1") } }).ToList(),
            sendCommandCb = (conns, commands) => { Assert.Same(Conns, conns); lock (sent) sent.Add(Convert.ToHexString(commands.Single())); },
        });

    /// <summary>
    /// Returns false if fewer than n commands have arrived within ms milliseconds.
    /// </summary>
    bool SentCount(int n, int ms) => SpinWait.SpinUntil(() => { lock (sent) return sent.Count >= n; }, ms);

    [Fact]
    public void CommandsAreSentOverComOnlyForCollectZero_OnePerAddress_FiveSecondsApart()
    {
        var driver = new NORVETOR();
        // TCP and a nonzero collect id both return null. The exact contents of `sent` checked at
        // the end show they sent nothing.
        Assert.Null(Collect(driver, 0, DeviceType.TCP, "5"));
        Assert.Null(Collect(driver, 1, DeviceType.COM, "5"));
        var clock = Stopwatch.StartNew();
        // The duplicate address 5 yields only one command, so three addresses give two commands.
        Assert.Null(Collect(driver, 0, DeviceType.COM, "5", "5", "2"));
        Assert.True(SentCount(2, 10000));
        // The second command comes 4.5 to 8 seconds after the start, which shows the spacing
        // between commands.
        Assert.InRange(clock.ElapsedMilliseconds, 4500, 8000);
        Assert.False(SentCount(3, 500));
        // Commands follow the order in which addresses first appear, with 5 before 2.
        Assert.Equal(new[] { "05030000000EC58A", "02030000000EC43D" }, sent);
    }

    [Fact]
    public void RemoveNotifyStopsTheCommandsStillWaiting()
    {
        var driver = new NORVETOR();
        Collect(driver, 0, DeviceType.COM, "5", "2");
        Assert.True(SentCount(1, 5000));
        driver.RemoveNotifyMethod(new RemoveNotifyMethodArgs());
        // A 6-second wait is longer than the spacing, so the second command would have arrived if
        // it were still pending.
        Assert.False(SentCount(2, 6000));
    }

    [Fact]
    public void ParseGivesBothChannels_AndRefusesABadCrc()
    {
        var result = NORVETOR.GetParseDataMethod(new GetParseDataMethodArgs { datas = Reply });
        Assert.Equal(2, result.Count);
        // Both records carry the address as id 1 and the channel number as id 2.
        Assert.Equal("1=5,2=1", Text(result[0].DEVICEID));
        Assert.Equal("4=-12.3,5=45.6,6=30,7=-30,8=90", Text(result[0].DATAVALUE));
        Assert.Equal("1=5,2=2", Text(result[1].DEVICEID));
        Assert.Equal("1=12.34,2=0.89,3=11.45,4=-12.3,5=45.6,6=56.7,7=1.2,8=55.5", Text(result[1].DATAVALUE));

        var broken = (byte[])Reply.Clone();
        // Changing one bit inside the frame makes the parse return null.
        broken[10] ^= 1;
        Assert.Null(NORVETOR.GetParseDataMethod(new GetParseDataMethodArgs { datas = broken }));
    }

    [Fact]
    public void ProcessAddsTiltDisplacements_PassesTempHumi_RefusesOtherTypes()
    {
        ParseDataJson Process(DelegateedItem item) => NORVETOR.GetProcessParseDataMethod(new GetProcessParseDataMethodArgs
        {
            item = item,
            parseData = NORVETOR.GetParseDataMethod(new GetParseDataMethodArgs { datas = Reply })[0],
        });

        // A tilt item with six dll args gives computed values at ids 1 to 3.
        var tilt = Process(Item((int)TypeName.Tilt, "2", "0.5", "4", "1", "1.5", "0.5")).DATAVALUE;
        // Rounding to 9 places absorbs floating-point error.
        Assert.Equal(new[] { 0.5, -3, 1 }, new[] { 1, 2, 3 }.Select(id => Math.Round(double.Parse(GetValueFromId(tilt, id)), 9)));
        // Temp_Humi leaves the parsed values of channel 0 unchanged.
        Assert.Equal("4=-12.3,5=45.6,6=30,7=-30,8=90", Text(Process(Item((int)TypeName.Temp_Humi)).DATAVALUE));
        // An unknown type id gives null.
        Assert.Null(Process(Item(9)));
    }

    [Fact]
    public void PacketInfoFramesTheReply_IgnoringTheAddressByte()
    {
        var head = NORVETOR.GetPacketInfoMethod().Head;
        Assert.Equal(Reply.Length, head.PACKET_SIZE);
        for (int j = 0; j < head.HEADTAG.Length; j++)
        {
            // This is the same ignore window used by the host's IsHead.
            bool ignored = j >= head.HEADTAG_INGNORE_OFFSET && j < head.HEADTAG_INGNORE_OFFSET + head.HEADTAG_INGNORE_LEN;
            Assert.True(ignored || Reply[j] == head.HEADTAG[j]);
        }
    }
}
