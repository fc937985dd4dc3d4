// Stand-in for the maker's Online protocol library (RALRIRO.Protocol.Online), written from its
// callers in this project. The wire format is the stand-in's own: one text line a packet,
// fields separated by ';', text fields URI-escaped:
//   AUTH;login;password                    PacketAuthentication (client -> server)
//   QUERY;DevIdShort;from;to               PacketQuery: records with SrvPacketID in (from, to]
//   ACK;ConState;MessageID;IDLastPack      PacketAckExSr (server -> client)
//   RESULT;MessageID;record|record|...     PacketResult; a record is the fields of GpsRecord
//                                          in their order, separated by ','
namespace RALRIRO.Protocol.Online
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using TransitServisLib;

    /// <summary>
    /// Запрос аутентификации.
    /// </summary>
    public class PacketAuthentication : IPacket
    {
        public string Login;
        public string Password;
    }

    /// <summary>
    /// Запрос записей телетрека, чей SrvPacketID лежит в (FromPacketID, ToPacketID].
    /// </summary>
    public class PacketQuery : IPacket
    {
        public string DevIdShort;
        public long FromPacketID;
        public long ToPacketID;
    }

    /// <summary>
    /// Ответ сервера на аутентификацию: ConState 0 - принята; IDLastPack - номер последнего пакета.
    /// </summary>
    public class PacketAckExSr : IPacket
    {
        public int ConState;
        public int MessageID;
        public long IDLastPack;
    }

    /// <summary>
    /// Ответ сервера на запрос: MessageID - 4 ASCII-байта DevIdShort, прочитанные как Int32.
    /// </summary>
    public class PacketResult : IPacket
    {
        public int MessageID;
        public List<GpsRecord> res_query = new List<GpsRecord>();
    }

    /// <summary>
    /// GPS-запись телетрека: колонки обеих буферных таблиц.
    /// </summary>
    public class GpsRecord
    {
        public long SrvPacketID;
        public int LogID;
        public int UnixTime;
        public double Latitude;
        public double Longitude;
        public int Speed;
        public int Direction;
        public int Altitude;
        public int Valid;
        public int Sensor1;
        public int Sensor2;
        public int Sensor3;
        public int Sensor4;
        public int Sensor5;
        public int Sensor6;
        public int Sensor7;
        public int Sensor8;
        public long Events;
        public int WhatIs;
        public int Acceleration;
        public int Satellites;
        public int RssiGsm;
        public int SensorsSet;
        public int Voltage;
        public int DGPS;
        public long Sensors;
    }

    /// <summary>
    /// Сборка пакетов в строку и разбор строки в пакет.
    /// </summary>
    public static class PacketCodec
    {
        private static readonly FieldInfo[] recordFields =
            typeof(GpsRecord).GetFields().OrderBy(field => field.MetadataToken).ToArray();

        /// <summary>
        /// MessageID пакета PacketResult для телетрека.
        /// </summary>
        public static int MessageIdOf(string devIdShort)
        {
            byte[] bytes = new byte[4];
            System.Text.Encoding.ASCII.GetBytes(devIdShort, 0, Math.Min(4, devIdShort.Length), bytes, 0);
            return BitConverter.ToInt32(bytes, 0);
        }

        public static string Assemble(IPacket packet)
        {
            if (packet is PacketAuthentication auth)
            {
                return Join("AUTH", Uri.EscapeDataString(auth.Login), Uri.EscapeDataString(auth.Password));
            }

            if (packet is PacketQuery query)
            {
                return Join("QUERY", Uri.EscapeDataString(query.DevIdShort), query.FromPacketID, query.ToPacketID);
            }

            if (packet is PacketAckExSr ack)
            {
                return Join("ACK", ack.ConState, ack.MessageID, ack.IDLastPack);
            }

            PacketResult result = (PacketResult)packet;
            return Join("RESULT", result.MessageID, string.Join("|", result.res_query.Select(AssembleRecord)));
        }

        /// <summary>
        /// Разобрать строку; строка, которую нельзя прочитать, дает PacketDisassemblingException.
        /// </summary>
        public static IPacket Disassemble(string line)
        {
            string[] fields = line.Trim().Split(';');
            try
            {
                switch (fields[0] + "/" + fields.Length)
                {
                    case "AUTH/3":
                        return new PacketAuthentication { Login = Uri.UnescapeDataString(fields[1]), Password = Uri.UnescapeDataString(fields[2]) };
                    case "QUERY/4":
                        return new PacketQuery { DevIdShort = Uri.UnescapeDataString(fields[1]), FromPacketID = long.Parse(fields[2], CultureInfo.InvariantCulture), ToPacketID = long.Parse(fields[3], CultureInfo.InvariantCulture) };
                    case "ACK/4":
                        return new PacketAckExSr { ConState = int.Parse(fields[1], CultureInfo.InvariantCulture), MessageID = int.Parse(fields[2], CultureInfo.InvariantCulture), IDLastPack = long.Parse(fields[3], CultureInfo.InvariantCulture) };
                    case "RESULT/3":
                        PacketResult result = new PacketResult { MessageID = int.Parse(fields[1], CultureInfo.InvariantCulture) };
                        if (fields[2].Length > 0)
                        {
                            result.res_query.AddRange(fields[2].Split('|').Select(DisassembleRecord));
                        }

                        return result;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                throw new PacketDisassemblingException(line);
            }

            throw new PacketDisassemblingException(line);
        }

        /// <summary>
        /// Поля записи через запятую, числа в инвариантной культуре.
        /// </summary>
        public static string AssembleRecord(GpsRecord record)
        {
            return string.Join(",", recordFields.Select(field => Convert.ToString(field.GetValue(record), CultureInfo.InvariantCulture)));
        }

        public static GpsRecord DisassembleRecord(string text)
        {
            string[] values = text.Split(',');
            if (values.Length != recordFields.Length)
            {
                throw new PacketDisassemblingException(text);
            }

            GpsRecord record = new GpsRecord();
            for (int i = 0; i < values.Length; i++)
            {
                recordFields[i].SetValue(record, Convert.ChangeType(values[i].Trim(), recordFields[i].FieldType, CultureInfo.InvariantCulture));
            }

            return record;
        }

        private static string Join(params object[] fields)
        {
            return string.Join(";", fields.Select(field => Convert.ToString(field, CultureInfo.InvariantCulture)));
        }
    }
}
