// Stand-in for the Velbevan server's common library (Velbevan.Common.Define), which can't be had:
// only the types and members that the NORVETOR driver uses.
using System.Collections.Generic;

namespace Velbevan.Common.Define
{
    public static class Define
    {
        public enum TypeName { Tilt, Temp_Humi }

        public enum DeviceType { COM, TCP }

        public static string GetValueFromId(List<ArgValueJson> values, int id) => values.Find(v => v.id == id)?.value;
    }

    public static class Str
    {
        public const string DLLERROR24 = "This device is only collected over a COM connection";
    }

    public class ArgValueJson
    {
        public int id;
        public string value;

        public ArgValueJson(int id, string value)
        {
            this.id = id;
            this.value = value;
        }
    }

    public class ParseDataJson
    {
        public int DATAID;
        public List<ArgValueJson> DATAVALUE;
        public List<ArgValueJson> DEVICEID;
    }

    public class PacketHeadInfo1
    {
        public byte[] HEADTAG;
        public int HEADTAG_INGNORE_OFFSET;
        public int HEADTAG_INGNORE_LEN;
        public int PACKET_SIZE;
    }

    public class PacketHeadInfo
    {
        public readonly PacketHeadInfo1 Head;

        public PacketHeadInfo(PacketHeadInfo1 head) => Head = head;
    }

    public class CollectDev
    {
        public List<ArgValueJson> deviceIds = new List<ArgValueJson>();
        public List<ArgValueJson> dllArgs = new List<ArgValueJson>();
    }

    public class TypeDev
    {
        public int typeId;
    }

    public class DelegateedItem
    {
        public CollectDev collectDev = new CollectDev();
        public TypeDev typeDev = new TypeDev();
    }

    public class GetCommandMethodArgs
    {
        public delegate void SendCommandCallBack(List<nint> conns, List<byte[]> commands);

        public int collectId;
        public Define.DeviceType deviceType;
        public List<DelegateedItem> delegateedItems;
        public List<nint> comConnIds;
        public SendCommandCallBack sendCommandCb;
    }

    public class GetParseDataMethodArgs
    {
        public byte[] datas;
    }

    public class GetProcessParseDataMethodArgs
    {
        public DelegateedItem item;
        public ParseDataJson parseData;
    }

    public class RemoveNotifyMethodArgs
    {
    }
}
