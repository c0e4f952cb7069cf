/*
 * Drives a serial device polled with Modbus-style read requests. For each distinct device address
 * it builds an eight-byte read of 14 registers and sends the reads one at a time, five seconds
 * apart, through a caller callback. Each 33-byte reply is decoded into two data records.
 * GetPacketInfoMethod, the command builder and the parser all rely on that size: 3 header bytes,
 * 28 data bytes and 2 CRC bytes. A second step turns the three decoded tilt angles into
 * displacements using per-device lengths and offsets, and RemoveNotifyMethod sets a flag that
 * halts pending sends.
 */
using Velbevan.Common.Define;
using Velbevan.Tools;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Velbevan.Common.Define.Define;

namespace Velbevan.Server.MyLibs
{
    public class NORVETOR
    {
        /// <summary>
        /// Shared by RemoveNotifyMethod and the background send loop. It is never cleared, so once
        /// set, any later send loop on this instance stops before its first command.
        /// </summary>
        private bool isStop = false;

        public static PacketHeadInfo GetPacketInfoMethod()
        {
            var arg = new PacketHeadInfo1();

            // Reply header is address, function 0x03 and byte count 0x1C (28). Offset 0 and length
            // 1 mark the first tag byte, the address, which differs per device.
            arg.HEADTAG = new byte[] { 0x01, 0x03, 0x1C };
            arg.HEADTAG_INGNORE_OFFSET = 0;
            arg.HEADTAG_INGNORE_LEN = 1;
            // 33 = 3 header bytes + 28 data bytes + 2 CRC bytes.
            arg.PACKET_SIZE = 33;

            return new PacketHeadInfo(arg);
        }

        public List<byte[]> GetCommandMethod(GetCommandMethodArgs args)
        {
            // Only collect id 0 produces commands; any other id is logged and yields null.
            switch (args.collectId)
            {
                case 0:
                    return GetCollectCommand(args);
                default:
                    Logger.Instence.Debug("Collect Id:{0} UnKnown", args.collectId);
                    break;
            }
            return null;
        }

        public static List<ParseDataJson> GetParseDataMethod(GetParseDataMethodArgs args)
        {
            var datas = args.datas;

            // The CRC covers every byte except the last two. crc[0] must match the second-to-last
            // byte and crc[1] the last, otherwise the frame is dropped with null.
            byte[] crc = StrTool.CRC_16(datas, 0, datas.Length - 2);
            if (crc[1] != datas[datas.Length - 1] || crc[0] != datas[datas.Length - 2])
            {
                Logger.Instence.Debug("LRC Check Error calc:[{0}][{1}] rec:[{2}][{3}]", crc[1], crc[0], datas[datas.Length - 1], datas[datas.Length - 2]);
                return null;
            }
            List<ParseDataJson> parseDatas = new List<ParseDataJson>();
            byte devid = datas[0];
            int offset = 0;
            // Data starts after the address, function and byte-count bytes. The three signed
            // 32-bit values are scaled by 1000, so a raw 12345 becomes 12.345.
            int pos = 3;
            double dX = StrTool.GetInt32(datas, pos + 0 * 4) / 1000d;
            double dY = StrTool.GetInt32(datas, pos + 1 * 4) / 1000d;
            double dZ = StrTool.GetInt32(datas, pos + 2 * 4) / 1000d;
            pos += 12;
            // Six unsigned 16-bit values at bytes 15 to 26 alternate between scale 100 for the x
            // values and scale 10 for the y values.
            double max_x = StrTool.GetUInt16(datas, pos + 0) / 100d;
            double max_y = StrTool.GetUInt16(datas, pos + 2) / 10d;
            double min_x = StrTool.GetUInt16(datas, pos + 4) / 100d;
            double min_y = StrTool.GetUInt16(datas, pos + 6) / 10d;
            double cz_x = StrTool.GetUInt16(datas, pos + 8) / 100d;
            double cz_y = StrTool.GetUInt16(datas, pos + 10) / 10d;
            pos += 12;
            // Temperature is signed, so a raw -25 gives -2.5. Humidity at bytes 29-30 is the last
            // field before the CRC.
            double temperature = StrTool.GetInt16(datas, pos + 0) / 10d;
            double humidity = StrTool.GetUInt16(datas, pos + 2) / 10d;
            var deviceId = new List<ArgValueJson>();
            var dataValue1 = new List<ArgValueJson>();
            // Key 2 tells the two records apart. Record 1 holds temperature, humidity and the
            // three 32-bit values under ids 4 to 8. Record 2 holds the max, min and cz pairs plus
            // the same temperature and humidity.
            deviceId.Add(new ArgValueJson(1, devid.ToString()));
            deviceId.Add(new ArgValueJson(2, "1"));

            dataValue1.Add(new ArgValueJson(4, temperature.ToString()));
            dataValue1.Add(new ArgValueJson(5, humidity.ToString()));
            dataValue1.Add(new ArgValueJson(6, dX.ToString()));
            dataValue1.Add(new ArgValueJson(7, dY.ToString()));
            dataValue1.Add(new ArgValueJson(8, dZ.ToString()));
            // Both records get DATAID 0 because offset is never changed.
            parseDatas.Add(new ParseDataJson() { DATAID = offset, DATAVALUE = dataValue1, DEVICEID = deviceId });

            var deviceId2 = new List<ArgValueJson>();
            var dataValue2 = new List<ArgValueJson>();
            deviceId2.Add(new ArgValueJson(1, devid.ToString()));
            deviceId2.Add(new ArgValueJson(2, "2"));

            dataValue2.Add(new ArgValueJson(1, max_x.ToString()));
            dataValue2.Add(new ArgValueJson(2, min_x.ToString()));
            dataValue2.Add(new ArgValueJson(3, cz_x.ToString()));
            dataValue2.Add(new ArgValueJson(4, temperature.ToString()));
            dataValue2.Add(new ArgValueJson(5, humidity.ToString()));
            dataValue2.Add(new ArgValueJson(6, max_y.ToString()));
            dataValue2.Add(new ArgValueJson(7, min_y.ToString()));
            dataValue2.Add(new ArgValueJson(8, cz_y.ToString()));
            parseDatas.Add(new ParseDataJson() { DATAID = offset, DATAVALUE = dataValue2, DEVICEID = deviceId2 });

            return parseDatas;
        }
        public static ParseDataJson GetProcessParseDataMethod(GetProcessParseDataMethodArgs args)
        {
            // Only Tilt and Temp_Humi pass; any other type id returns null.
            var typeName = (TypeName)args.item.typeDev.typeId;
            switch (typeName)
            {
                case TypeName.Tilt:
                    // mAngle is the same object as args.parseData, so ids 1 to 3 appended below
                    // change the record that is returned.
                    var mAngle = args.parseData;
                    var cArg = args.item.collectDev.dllArgs;
                    double angleX = Convert.ToDouble(GetValueFromId(mAngle.DATAVALUE, 6));
                    double angleY = Convert.ToDouble(GetValueFromId(mAngle.DATAVALUE, 7));
                    double angleZ = Convert.ToDouble(GetValueFromId(mAngle.DATAVALUE, 8));
                    // dllArgs holds per-device pairs: ids 1/2, 3/4 and 5/6 give the length and
                    // offset for x, y and z.
                    double l1 = Convert.ToDouble(GetValueFromId(cArg, 1));
                    double dx1 = Convert.ToDouble(GetValueFromId(cArg, 2));
                    double l2 = Convert.ToDouble(GetValueFromId(cArg, 3));
                    double dx2 = Convert.ToDouble(GetValueFromId(cArg, 4));
                    double l3 = Convert.ToDouble(GetValueFromId(cArg, 5));
                    double dx3 = Convert.ToDouble(GetValueFromId(cArg, 6));

                    // Angles are in degrees. For example, angleX 30, l1 1000 and dx1 10 give
                    // sin(30°)·1000 − 10 = 490.
                    double resultX = (Math.Sin(angleX * Math.PI / 180) * l1) - dx1;
                    double resultY = (Math.Sin(angleY * Math.PI / 180) * l2) - dx2;
                    double resultZ = (Math.Sin(angleZ * Math.PI / 180) * l3) - dx3;

                    mAngle.DATAVALUE.Add(new ArgValueJson(1, resultX.ToString()));
                    mAngle.DATAVALUE.Add(new ArgValueJson(2, resultY.ToString()));
                    mAngle.DATAVALUE.Add(new ArgValueJson(3, resultZ.ToString()));

                    break;
                case TypeName.Temp_Humi:
                    break;
                default:
                    Logger.Instence.Debug("Device TypeId:{0} Unknown", typeName);
                    return null;
            }

            return args.parseData;
        }

        public void RemoveNotifyMethod(RemoveNotifyMethodArgs args)
        {
            isStop = true;
        }

        /// <summary>
        /// 非比较等常规采集设备，从这里获取采集命令
        /// </summary>
        /// <param name="args">参数</param>
        /// <returns>返回 null,命令由回调发送出去</returns>
        private List<byte[]> GetCollectCommand(GetCommandMethodArgs args)
        {
            // Commands go out only over serial connections; other types log an error and send
            // nothing.
            if (args.deviceType != DeviceType.COM)
            {
                Logger.Instence.Error(Str.DLLERROR24);
                return null;
            }

            var result = new List<byte[]>();
            var ids = new List<byte>();
            // Several items may share one device address. The ids list ensures each address is
            // polled once, in first-seen order.
            foreach (var item in args.delegateedItems)
            {
                var id = Convert.ToByte(GetValueFromId(item.collectDev.deviceIds, 1));
                if (!ids.Contains(id))
                {
                    var command = GetCollectCommand(id);
                    result.Add(command);
                    ids.Add(id);
                }
            }

            // Sending starts in the background and is not awaited, so null is returned at once.
            asyncDelaySendCommand(args.sendCommandCb, args.comConnIds, result);
            return null;
        }

        private static byte[] GetCollectCommand(byte devId)
        {
            // Template is address, function 0x03, start register 0x0000 and count 0x000E (14
            // registers, 28 bytes, matching 0x1C in the reply header), followed by two CRC bytes.
            byte[] command = new byte[] { 0xFF, 0x03, 0x00, 0x00, 0x00, 0x0E, 0xFF, 0xFF };
            command[0] = devId;
            // CRC covers the first six bytes and is stored low result byte first, the same order
            // the parser checks.
            byte[] crc = StrTool.CRC_16(command, 0, 6);

            command[6] = crc[0];
            command[7] = crc[1];

            return command;
        }

        private void asyncDelaySendCommand(
            GetCommandMethodArgs.SendCommandCallBack SendHandle,
            List<nint> conns,
            List<byte[]> commands)
        {
            Task.Factory.StartNew(async () =>
            {
                foreach (var command in commands)
                {
                    // Checked before each send, so a stop takes effect within one five-second gap.
                    // Each command is passed alone in its own list, together with the full conns
                    // list.
                    if (isStop) return;
                    SendHandle?.Invoke(conns, new List<byte[]> { command });
                    await Task.Delay(5000);
                }
            });
        }
    }
}
