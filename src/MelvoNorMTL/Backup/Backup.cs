/*
 * Writes every user table of a storage engine to one file and rebuilds the tables from that file.
 * StartBackup walks the scheme and, for each table whose name does not start with "@sys_", writes
 * one header record followed by one record per row. RestoreBackup reads those records back in
 * order, creating each table when its header arrives and filling it from the data records that
 * follow. Every record is framed as a 4-byte big-endian length, a 2-byte big-endian type (10 for a
 * table header, 11 for a row) and a UTF-8 XML payload. The length counts the type bytes plus the
 * payload. Both methods use the path given to the constructor.
 */
using System;
using System.IO;
using System.Text;

using MelvoNor.Data;
using MelvoNor.MTL.Utils.Bytes;
using MelvoNor.MTL.Utils.Serialization;

namespace MelvoNor.MTL.Backup
{
    /// <summary>
    /// Backup class provides methods to create a backup of the tables, scheme and to restore a whole engine form a backup file
    /// </summary>
    public class Backup
    {
        /// <summary>
        /// Payload of a type 10 record: the table's locator text, the assembly-qualified names of
        /// its key and record types, and the text of its key map.
        /// </summary>
        public class Backup_TableHeader
        {
            public string TableName { get; set; }
            public string KeyType { get; set; }
            public string RecordType { get; set; }
            public string KeyMap { get; set; }
        }

        /// <summary>
        /// Payload of a type 11 record: Key and Value each hold the XML serialization of one row's
        /// key and record, so the payload is XML nested as text inside XML.
        /// </summary>
        public class Backup_Record
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        private StorageEngine _engine = null;
        private string _pathOfBackup = string.Empty;

        /// <summary>
        /// Only stores the engine and the path; nothing is opened until StartBackup or
        /// RestoreBackup runs.
        /// </summary>
        public Backup(StorageEngine engine, string pathOfBackup)
        {
            _pathOfBackup = pathOfBackup;
            _engine = engine;
        }

        /// <summary>
        /// Replaces the backup file with the user tables as read through the engine's forward
        /// iterators; any exception is rethrown, and the completion message is printed only on
        /// success.
        /// </summary>
        public void StartBackup()
        {
            Backup_TableHeader backup_TableHeader = null;
            Backup_Record backup_Record = null;
            string strAsXml = string.Empty;
            byte[] strAsByteArray = null;
            byte[] tableHeaderEncodingRecord_Header4bytes = null;
            string currentComplexTableName = string.Empty;
            Int16 tableHeaderEncodingRecord_Type = 0;

            try
            {
                #region initialization

                // delete the file in case it is leftover
                System.IO.File.Delete(_pathOfBackup);

                #endregion

                // Because the earlier delete removes any old file, Append mode starts from an
                // empty file; FileShare.Read lets other readers open the file while it is being
                // written.
                using (FileStream writeFile = new FileStream(_pathOfBackup, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // iterating trough the scheme looking for tables
                    foreach (Row<Locator, SchemeRecord> tuple in _engine.Scheme.Forward())
                    {
                        currentComplexTableName = tuple.Key.ToString();

                        // System tables, whose names start with "@sys_" in any letter case, are
                        // left out, so a restore never recreates them from the file.
                        if (!currentComplexTableName.StartsWith("@sys_", StringComparison.OrdinalIgnoreCase))
                        {
                            backup_TableHeader = new Backup_TableHeader();

                            // deserialize the complex table
                            XTable currentTable = _engine.Scheme.OpenXTable(new Locator(currentComplexTableName));

                            backup_TableHeader.TableName = currentComplexTableName;
                            // Assembly-qualified names are stored so that RestoreBackup can
                            // rebuild the types with Type.GetType.
                            backup_TableHeader.KeyType = currentTable.KeyType.AssemblyQualifiedName;
                            backup_TableHeader.RecordType = currentTable.RecordType.AssemblyQualifiedName;
                            backup_TableHeader.KeyMap = currentTable.KeyMap.ToString();

                            strAsXml = backup_TableHeader.SerializeXml();
                            strAsByteArray = Encoding.UTF8.GetBytes(strAsXml);

                            // The length field also counts the 2 type bytes: a 300-byte payload is
                            // written as 302, and the whole record takes 4 + 2 + 300 = 306 bytes.
                            tableHeaderEncodingRecord_Header4bytes = (strAsByteArray.Length + 2).To_4_bytes_array_BigEndian();
                            writeFile.Write(tableHeaderEncodingRecord_Header4bytes, 0, tableHeaderEncodingRecord_Header4bytes.Length);

                            // Type 10 marks a table header; every data record after it, up to the
                            // next header, belongs to this table.
                            tableHeaderEncodingRecord_Type = 10;
                            tableHeaderEncodingRecord_Header4bytes = tableHeaderEncodingRecord_Type.To_2_bytes_array_BigEndian();
                            writeFile.Write(tableHeaderEncodingRecord_Header4bytes, 0, tableHeaderEncodingRecord_Header4bytes.Length);

                            writeFile.Write(strAsByteArray, 0, strAsByteArray.Length);

                            // foreach element in table
                            foreach (Row<object, object> recordTuple in currentTable.Forward())
                            {
                                backup_Record = new Backup_Record();

                                // Key and record are serialized with their runtime types;
                                // RestoreBackup reverses this with the types named in the header.
                                backup_Record.Key = recordTuple.Key.SerializeXml();
                                backup_Record.Value = recordTuple.Record.SerializeXml();

                                strAsXml = backup_Record.SerializeXml();
                                strAsByteArray = Encoding.UTF8.GetBytes(strAsXml);

                                tableHeaderEncodingRecord_Header4bytes = (strAsByteArray.Length + 2).To_4_bytes_array_BigEndian();
                                writeFile.Write(tableHeaderEncodingRecord_Header4bytes, 0, tableHeaderEncodingRecord_Header4bytes.Length);

                                tableHeaderEncodingRecord_Type = 11;
                                tableHeaderEncodingRecord_Header4bytes = tableHeaderEncodingRecord_Type.To_2_bytes_array_BigEndian();
                                writeFile.Write(tableHeaderEncodingRecord_Header4bytes, 0, tableHeaderEncodingRecord_Header4bytes.Length);

                                writeFile.Write(strAsByteArray, 0, strAsByteArray.Length);
                            }
                        }
                    }
                    writeFile.Close();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            Console.WriteLine("Backup is done");
        }

        /// <summary>
        /// Replays the file from start to end. The file must begin with a type 10 header, because
        /// each data record is added to the table created by the latest header.
        /// </summary>
        public void RestoreBackup()
        {
            Backup_TableHeader backup_TableHeader = null;
            Backup_Record backup_Record = null;

            byte[] tableHeaderEncodingRecord_Header4bytes = null;
            byte[] tableHeaderEncodingRecord_Header2bytes = null;
            byte[] tableHeaderEncodingRecord_ByteArrayByHeaderInformation = null;

            string deserializedComplexTableName = string.Empty;
            XTable currentComplexTableXTableObject = null;

            try
            {
                using (FileStream readFileStream = new FileStream(_pathOfBackup, FileMode.Open, FileAccess.Read))
                {
                    while (true)
                    {
                        // Each pass of the loop reads one record: 4 length bytes, then 2 type
                        // bytes, then the payload, which is the length minus 2 bytes.
                        tableHeaderEncodingRecord_Header4bytes = new byte[4];

                        // reading
                        if (readFileStream.Read(tableHeaderEncodingRecord_Header4bytes, 0, tableHeaderEncodingRecord_Header4bytes.Length) < 1)
                        {
                            // A read that returns 0 bytes ends the loop; this is how the end of
                            // the file is detected.
                            break;
                        }

                        tableHeaderEncodingRecord_Header2bytes = new byte[2];

                        // reading
                        if (readFileStream.Read(tableHeaderEncodingRecord_Header2bytes, 0, tableHeaderEncodingRecord_Header2bytes.Length) < 1)
                        {
                            break;
                        }

                        // This undoes the +2 added by StartBackup: a length field of 302 gives a
                        // 300-byte payload buffer.
                        tableHeaderEncodingRecord_ByteArrayByHeaderInformation = new byte[tableHeaderEncodingRecord_Header4bytes.To_Int32_BigEndian() - 2];

                        // reading
                        if (readFileStream.Read(tableHeaderEncodingRecord_ByteArrayByHeaderInformation, 0, tableHeaderEncodingRecord_ByteArrayByHeaderInformation.Length) < 1)
                        {
                            break;
                        }

                        switch (tableHeaderEncodingRecord_Header2bytes.To_Int16_BigEndian())
                        {
                            // TABLE HEADER RECORD
                            case 10:
                                // if we have already started to read data into a table we have to commit
                                if (currentComplexTableXTableObject != null)
                                {
                                    // Rows of the previous table are committed before the method
                                    // moves on to the new table.
                                    currentComplexTableXTableObject.Commit();
                                }

                                backup_TableHeader = Encoding.UTF8.GetString(tableHeaderEncodingRecord_ByteArrayByHeaderInformation).DeserializeXml<Backup_TableHeader>();

                                // Key and record types are rebuilt from their stored assembly-qualified
                                // names with Type.GetType; a type that cannot be resolved gives null.
                                currentComplexTableXTableObject = _engine.Scheme.CreateXTable(new Locator(backup_TableHeader.TableName), Type.GetType(backup_TableHeader.KeyType), Type.GetType(backup_TableHeader.RecordType));
                                // The scheme commit stores the new table in the scheme before any
                                // of its rows arrive.
                                _engine.Scheme.Commit();

                                break;
                            // TABLE DATA RECORD
                            case 11:
                                backup_Record = Encoding.UTF8.GetString(tableHeaderEncodingRecord_ByteArrayByHeaderInformation).DeserializeXml<Backup_Record>();

                                // The key type is resolved again, for each row, from the header of
                                // the current table.
                                object key = backup_Record.Key.DeserializeXml(Type.GetType(backup_TableHeader.KeyType));

                                if (Type.GetType(backup_TableHeader.RecordType) == typeof(object))
                                {
                                    // The header is changed in place, so this row and every later
                                    // row of the same table read their value as System.String.
                                    backup_TableHeader.RecordType = "System.String";
                                }

                                object value = backup_Record.Value.DeserializeXml(Type.GetType(backup_TableHeader.RecordType));

                                currentComplexTableXTableObject[key] = value;
                                break;
                            default:
                                // An unknown record type clears the current table, so neither a
                                // later header nor the end of the file commits it.
                                currentComplexTableXTableObject = null;
                                break;
                        }
                    }
                    // The last table has no following header to commit it, so it is committed
                    // here.
                    if (currentComplexTableXTableObject != null)
                    {
                        currentComplexTableXTableObject.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            Console.WriteLine("Restore is done");
        }
    }
}
