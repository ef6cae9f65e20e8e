using System;
using System.Collections.Generic;
using System.Text;

namespace Ixsazo.GMPCommon
{
    /// <summary>
    /// Etiket numaraları: iki baytlık etiketler grup, üç baytlıklar alan etiketidir.
    /// </summary>
    public enum Tags
    {
        GROUP_ITEM = 57201,             // satış kalemi
        GROUP_TOTAL = 57203,            // ara toplam / fiş tutarı
        GROUP_REMAINING = 57204,        // kalan tutar
        GROUP_INFO = 57205,             // bilgi satırları (parametreler)
        GROUP_ADJUSTMENT = 57207,       // indirim / artırım
        TAG_DEPT_ID = 14675969,         // departman no
        TAG_PLU_NO = 14675970,          // PLU no
        TAG_QUANTITY = 14675971,        // miktar
        TAG_AMOUNT = 14675972,          // tutar
        TAG_LINE_NO = 14675984,         // satır no
        TAG_PERCENTAGE = 14675985,      // yüzde
        TAG_TEXT = 14675992,            // metin
        TAG_FLAG = 14675999,            // bayrak / durum
        TAG_FISCAL_NO = 14676032,       // mali sicil no
        TAG_CASHIER_NO = 14676034,      // kasiyer no
        TAG_TCKN_VKN = 14676036,        // TCKN / VKN
        TAG_DOCUMENT_TYPE = 14676037,   // belge tipi
        TAG_PAYMENT_TYPE = 14676038,    // ödeme tipi
        TAG_PAYMENT_INDEX = 14676039,   // ödeme sırası
        TAG_STOPPAGE_AMOUNT = 14676044  // stopaj tutarı
    }

    public static class MessageBuilder
    {
        /// <summary>
        /// Tek baytlık Türkçe kod sayfası (1254): karakter sayısı bayt sayısına eşittir.
        /// </summary>
        public static readonly Encoding DefaultEncoding = Encoding.GetEncoding(1254);

        /// <summary>
        /// Etiketi baştaki sıfır baytları olmadan büyük uçlu yazar: 57201 -> DF 71.
        /// </summary>
        public static byte[] HexToByteArray(int tag)
        {
            List<byte> bytes = new List<byte>();
            for (uint t = (uint)tag; t != 0; t >>= 8)
                bytes.Insert(0, (byte)t);
            return bytes.ToArray();
        }

        /// <summary>
        /// BER uzunluk: 128 altı tek bayt, üstü 0x81 veya 0x82 ve baytları.
        /// </summary>
        public static byte[] AddLength(int length)
        {
            if (length < 0x80) return new byte[] { (byte)length };
            if (length < 0x100) return new byte[] { 0x81, (byte)length };
            return new byte[] { 0x82, (byte)(length >> 8), (byte)length };
        }

        /// <summary>
        /// Sıkıştırılmış BCD, bayt başına iki hane, sağa dayalı.
        /// </summary>
        public static byte[] ConvertIntToBCD(long value, int length)
        {
            byte[] bcd = new byte[length];
            for (int i = length - 1; i >= 0; i--)
            {
                bcd[i] = (byte)(value % 10 | (value / 10 % 10) << 4);
                value /= 100;
            }
            return bcd;
        }

        /// <summary>
        /// Ondalıklı değeri verilen hane kadar kaydırıp gereken en az baytla BCD yazar: 12.5 (3) -> 01 25 00.
        /// </summary>
        public static byte[] ConvertDecimalToBCD(decimal value, int decimals)
        {
            for (int i = 0; i < decimals; i++) value *= 10;
            long scaled = (long)decimal.Truncate(Math.Abs(value));
            return ConvertIntToBCD(scaled, (scaled.ToString().Length + 1) / 2);
        }

        public static long ConvertBcdToInt(byte[] data, int offset, int length)
        {
            long value = 0;
            for (int i = offset; i < offset + length; i++)
                value = value * 100 + (data[i] >> 4) * 10 + (data[i] & 0x0F);
            return value;
        }
    }

    public class GMPField
    {
        public int Tag { get; private set; }
        public byte[] Value { get; private set; }
        public int Length { get { return Value.Length; } }

        public GMPField(int tag, byte[] value)
        {
            Tag = tag;
            Value = value;
        }

        public string Text { get { return MessageBuilder.DefaultEncoding.GetString(Value); } }
    }

    public class GMPGroup
    {
        public int Tag { get; private set; }
        public List<GMPField> Fields { get; private set; } = new List<GMPField>();

        public GMPGroup(int tag)
        {
            Tag = tag;
        }

        public GMPField FindTag(int tag)
        {
            return Fields.Find(f => f.Tag == tag);
        }
    }

    /// <summary>
    /// Etiket-uzunluk-değer dizisi: gruplar ve grup dışında duran alanlar, geldiği sırayla.
    /// </summary>
    public class GMPMessage
    {
        public List<GMPGroup> Groups { get; private set; } = new List<GMPGroup>();
        public List<GMPField> Fields { get; private set; } = new List<GMPField>();

        public static GMPMessage Parse(byte[] data)
        {
            GMPMessage message = new GMPMessage();
            int pos = 0;
            while (data != null && pos < data.Length)
            {
                int tag = ReadTag(data, ref pos);
                int length = ReadLength(data, ref pos);
                if (tag <= 0xFFFF)
                {
                    GMPGroup group = new GMPGroup(tag);
                    int end = pos + length;
                    while (pos < end)
                    {
                        int fieldTag = ReadTag(data, ref pos);
                        group.Fields.Add(new GMPField(fieldTag, ReadBytes(data, ref pos, ReadLength(data, ref pos))));
                    }
                    message.Groups.Add(group);
                }
                else
                {
                    message.Fields.Add(new GMPField(tag, ReadBytes(data, ref pos, length)));
                }
            }
            return message;
        }

        public GMPGroup FindGroup(int tag)
        {
            return Groups.Find(g => g.Tag == tag);
        }

        // BER etiketi: ilk baytın alt 5 biti doluysa devam baytları yüksek bitle sürer
        private static int ReadTag(byte[] data, ref int pos)
        {
            int tag = data[pos++];
            if ((tag & 0x1F) == 0x1F)
            {
                byte b;
                do
                {
                    b = data[pos++];
                    tag = (tag << 8) | b;
                } while ((b & 0x80) != 0);
            }
            return tag;
        }

        private static int ReadLength(byte[] data, ref int pos)
        {
            int first = data[pos++];
            if (first < 0x80) return first;
            int length = 0;
            for (int i = 0; i < (first & 0x7F); i++)
                length = (length << 8) | data[pos++];
            return length;
        }

        private static byte[] ReadBytes(byte[] data, ref int pos, int length)
        {
            byte[] value = new byte[length];
            Array.Copy(data, pos, value, 0, length);
            pos += length;
            return value;
        }
    }
}
