// Stand-in for the Velbevan server: loads the NORVETOR driver and does the server's part,
// with the console as the COM port (commands sent are printed, replies are read as hex lines).
using System.Text.Json;
using Velbevan.Common.Define;
using Velbevan.Server.MyLibs;

// Runs the NORVETOR driver from the console. It reads a JSON list of items from the file in
// args[0] and asks the driver for collect 0 over COM, printing each command it sends as hex. It
// then buffers hex lines from standard input and resynchronises on the packet head, cutting
// fixed-size packets. Each parsed record goes to the first item whose device ids all match, and
// the processed result is printed as JSON. RemoveNotifyMethod runs once input ends. IncludeFields
// is needed because these types carry public fields, which System.Text.Json skips by default.
var json = new JsonSerializerOptions { IncludeFields = true };
var items = JsonSerializer.Deserialize<List<DelegateedItem>>(File.ReadAllText(args[0]), json);
var driver = new NORVETOR();
var head = NORVETOR.GetPacketInfoMethod().Head;
driver.GetCommandMethod(new GetCommandMethodArgs
{
    collectId = 0,
    deviceType = Define.DeviceType.COM,
    delegateedItems = items,
    comConnIds = new List<nint> { 1 },
    sendCommandCb = (conns, commands) => commands.ForEach(c => Console.WriteLine("sent: " + Convert.ToHexString(c))),
});

// Compares the first HEADTAG.Length bytes with HEADTAG, skipping the window from
// HEADTAG_INGNORE_OFFSET of length HEADTAG_INGNORE_LEN. The caller must hold at least
// HEADTAG.Length bytes, and the loop condition below ensures this.
bool IsHead(List<byte> buf) => Enumerable.Range(0, head.HEADTAG.Length).All(j =>
    (j >= head.HEADTAG_INGNORE_OFFSET && j < head.HEADTAG_INGNORE_OFFSET + head.HEADTAG_INGNORE_LEN) || buf[j] == head.HEADTAG[j]);

var received = new List<byte>();
string line;
while ((line = Console.ReadLine()) != null)
{
    received.AddRange(Convert.FromHexString(line.Replace(" ", "")));
    while (received.Count >= head.HEADTAG.Length)
    {
        // Drops one byte at a time until the head lines up, so noise before a reply is skipped.
        if (!IsHead(received)) { received.RemoveAt(0); continue; }
        // Keeps a matched head and waits for more lines until a whole packet is buffered.
        if (received.Count < head.PACKET_SIZE) break;
        var packet = received.GetRange(0, head.PACKET_SIZE).ToArray();
        received.RemoveRange(0, head.PACKET_SIZE);
        // A null parse result counts as no records.
        foreach (var data in NORVETOR.GetParseDataMethod(new GetParseDataMethodArgs { datas = packet }) ?? new())
        {
            // An item matches when every one of its device id pairs equals the record's DEVICEID
            // value with the same id. An item with no device ids matches any record, because
            // TrueForAll is true on an empty list.
            var item = items.Find(i => i.collectDev.deviceIds.TrueForAll(d => Define.GetValueFromId(data.DEVICEID, d.id) == d.value));
            if (item != null)
                Console.WriteLine(JsonSerializer.Serialize(NORVETOR.GetProcessParseDataMethod(
                    new GetProcessParseDataMethodArgs { item = item, parseData = data }), json));
        }
    }
}
driver.RemoveNotifyMethod(new RemoveNotifyMethodArgs());
