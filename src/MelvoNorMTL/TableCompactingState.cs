/*
 * Holds the progress of compacting a table into a second table: which of the two is active, the
 * step reached, both table handles and when compaction last ran. GetStateAsByteArray writes these
 * as ASCII text, each field followed by a semicolon, into a zero-filled buffer of
 * _CompactingStateSize bytes. GetTableCompactingStateFromByteArray reads them back in the same
 * field order.
 */
namespace MelvoNor.MTL
{
    using System;

    public class TableCompactingState
    {
        public TableCompactingState()
        {
            CompactingState = eState.STOP;
            Table0handle = 0L;
            Table1handle = 0L;
            ActiveTable = 0;
            // The default time is 1 January 1970 with unspecified kind; its Ticks value,
            // 621355968000000000, is what gets serialized until a compaction sets it.
            LastCompactionWasMade = new DateTime(1970, 01, 01, 00, 00, 00);
        }
        /// <summary>
        /// Fixed buffer length that the serialized text must fit in; longer text throws
        /// IndexOutOfRangeException while copying. The defaults give "0;0;0;0;621355968000000000;",
        /// 27 bytes.
        /// </summary>
        public static int _CompactingStateSize = 64;

        #region state variables
        public int ActiveTable
        {
            get;
            set;
        }

        public eState CompactingState
        {
            get;
            set;
        }

        public ulong Table0handle
        {
            get;
            set;
        }

        public ulong Table1handle
        {
            get;
            set;
        }

        public DateTime LastCompactionWasMade
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Steps are stored by number, so renumbering them changes how stored state is read back.
        /// </summary>
        public enum eState : int
        {
            STOP = 0,
            DESTINATION_TABLE_IS_CREATED = 1,
            DATA_IS_COPIED = 2,
            SOURCE_TABLE_IS_DELETED = 3,
        }

        public static byte[] GetStateAsByteArray(TableCompactingState tcs)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(tcs.ActiveTable.ToString()); sb.Append(";");
            // The state is written as its int value, e.g. DATA_IS_COPIED as 2.
            sb.Append(Convert.ToInt32(tcs.CompactingState).ToString()); sb.Append(";");
            sb.Append(tcs.Table0handle.ToString()); sb.Append(";");
            sb.Append(tcs.Table1handle.ToString()); sb.Append(";");
            sb.Append(tcs.LastCompactionWasMade.Ticks.ToString()); sb.Append(";");

            byte[] buffer = new byte[_CompactingStateSize];

            int _index = 0;
            foreach (byte b in System.Text.Encoding.ASCII.GetBytes(sb.ToString()))
            {
                buffer[_index] = b;
                _index++;
            }

            return buffer;
        }

        public static TableCompactingState GetTableCompactingStateFromByteArray(byte[] bt)
        {
            TableCompactingState tcs = new TableCompactingState();

            string txt = System.Text.Encoding.ASCII.GetString(bt);

            // Splitting also yields a trailing field after the last separator, with the zero-byte
            // padding; only indexes 0 to 4 are read.
            var splitInfo = txt.Split(new string[] { ";" }, StringSplitOptions.None);
            // Fields 0 to 3 must be present: fewer fields throw IndexOutOfRangeException, and
            // non-numeric text throws FormatException.
            tcs.ActiveTable = Convert.ToInt32(splitInfo[0]);
            tcs.CompactingState = (eState)Convert.ToInt32(splitInfo[1]);
            tcs.Table0handle = Convert.ToUInt64(splitInfo[2]);
            tcs.Table1handle = Convert.ToUInt64(splitInfo[3]);

            // The time is read only when the split has more than five parts, that is, when a
            // separator follows the fifth field; otherwise the 1970 default stays. Bytes from
            // GetStateAsByteArray always split into six parts.
            if (splitInfo.Length > 5)
            {
                tcs.LastCompactionWasMade = new DateTime(Convert.ToInt64(splitInfo[4]));
            }

            return tcs;
        }
    }
}
