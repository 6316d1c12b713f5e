/*
 * Converts a compactor header (started flag, position and original table name) to and from a fixed
 * block of 256 bytes. The text form is "flag;position;base64name;" in UTF-8, and zero bytes fill
 * the rest of the block. A new header points just past the block, at position 256, and encodes as
 * "0;256;;" followed by 249 zero bytes.
 */
using System.Text;

namespace MelvoNor.MTL
{
    public class TablesCompactorHeader
    {
        public static int _CompactorHeaderSize = 256;

        public TablesCompactorHeader()
        {            
            CompactionIsStarted = false;
            PositionOfCompactionElement = (uint)_CompactorHeaderSize;
            OriginalUserTableName = string.Empty;
        }

        public bool  CompactionIsStarted { get; set; }
        public ulong PositionOfCompactionElement { get; set; }
        public string OriginalUserTableName { get; set; }

        public static byte[] GetCompactorHeaderAsByteArray(TablesCompactorHeader tch)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(tch.CompactionIsStarted == true ? "1" : "0");
            sb.Append(";");
            sb.Append(tch.PositionOfCompactionElement.ToString());
            sb.Append(";");
            sb.Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(tch.OriginalUserTableName)));
            sb.Append(";");

            byte[] byteArr = new byte[_CompactorHeaderSize];
            int i = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(sb.ToString()))
            {
                byteArr[i] = b;
                i++;
            }
            return byteArr;
        }

        public static TablesCompactorHeader GetCompactorHeaderFromByteArray(byte[] bt)
        {
            TablesCompactorHeader tch = new TablesCompactorHeader();
            // Base64 keeps ";" out of the name field, so the first three pieces are always the
            // fields; the fourth piece is the zero padding, which is not read.
            string[] splitted = Encoding.UTF8.GetString(bt).Split(new string[] { ";" }, System.StringSplitOptions.None);
            tch.CompactionIsStarted = System.Convert.ToBoolean(System.Convert.ToInt32(splitted[0]));
            tch.PositionOfCompactionElement = System.Convert.ToUInt64(splitted[1]);
            tch.OriginalUserTableName = Encoding.UTF8.GetString(System.Convert.FromBase64String(splitted[2]));

            return tch;
        }
    }
}
