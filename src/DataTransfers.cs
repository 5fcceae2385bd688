/*
 * Builds a 100,000-row, single-column DataSet when constructed and serializes it with
 * BinaryFormatter. It keeps the raw bytes and holds a Deflate-compressed copy in a MemoryStream
 * that callers pull out in fixed-size chunks. A caller may set the chunk size, then calls
 * ReadNextBuffer repeatedly and GetCurrentBuffer after each true result to collect the compressed
 * bytes in order. GetAllBuffer returns the whole uncompressed serialization at once. The stream
 * position and remaining count are instance state shared by these calls, so the chunks come out in
 * order only while the same instance serves each call.
 */
using System;
using System.Linq;
using System.Data;
using System.ServiceModel;

using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace WCFDataTransfers
{
    public class DataTransfers : IDataTransfers
    {
        /// <summary>
        /// WCF 测试 模块
        /// </summary>

        //[Fields]

        private byte[] buffer_all = null;
        private byte[] buffer_current = null;

        /// <summary>
        /// Chunk size in bytes used by ReadNextBuffer; SetBufferLength replaces it, and the new
        /// size applies from the next chunk onward.
        /// </summary>
        private int buffer_length = 1000;           //块大小

        /// <summary>
        /// Bytes of the compressed stream not yet handed out; it starts at the stream length and
        /// reaches zero after the last chunk.
        /// </summary>
        private long remain_length;                 //剩余未分块的数据
        private MemoryStream stream;


        //[Method]
        public DataTransfers()
        {
            // All data is prepared here, so each new instance starts with a fresh compressed
            // stream positioned at its first byte.
            InitBuffers(InitTestDataSet());
        }

        #region Method Helpers

        /// <summary>
        /// 初始化测试用数据
        /// </summary>
        private DataSet InitTestDataSet()
        {
            DataSet set = new DataSet("test");

            DataTable table = new DataTable("test");

            DataColumn column = new DataColumn("test");
            column.DataType = Type.GetType("System.String");
            table.Columns.Add(column);

            DataRow row;
            // Every row holds the same string, giving 100,000 identical rows of test data.
            for (int i = 0; i < 100000; i++)
            {
                row = table.NewRow();
                row["test"] = "测试数据 !";
                table.Rows.Add(row);
            }

            set.Tables.Add(table);

            return set;
        }
        /// <summary>
        /// 初始化buffers 和 流对象
        /// </summary>
        /// <param name="ds"></param>
        private void InitBuffers(DataSet ds)
        {
            IFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();


            formatter.Serialize(ms, ds);
            // The uncompressed serialization is kept for GetAllBuffer; only the compressed copy
            // made below is split into chunks.
            buffer_all = ms.ToArray();
            ms.Close();



            byte[] buffer = Compression(buffer_all, CompressionMode.Compress);

            stream = new MemoryStream(buffer);
            // Position and remain_length are set together so that ReadNextBuffer starts at the
            // first compressed byte and knows the total to hand out.
            stream.Position = 0;
            remain_length = stream.Length;

        }
        /// <summary>
        /// 数据压缩及解压缩
        /// </summary>
        /// <param name="data">原始数据</param>
        /// <param name="mode">压缩|解压缩模式</param>
        /// <returns>压缩|解压缩后数据</returns>
        private byte[] Compression(byte[] data, CompressionMode mode)
        {
            DeflateStream stream = null;

            try
            {
                if (mode == CompressionMode.Compress)
                {
                    MemoryStream ms = new MemoryStream();

                    // leaveOpen is true, so closing the DeflateStream flushes the final compressed
                    // block without disposing ms, which ToArray still reads afterwards.
                    stream = new DeflateStream(ms, mode, true);
                    stream.Write(data, 0, data.Length);
                    stream.Close();

                    return ms.ToArray();
                }
                else
                {
                    MemoryStream ms = new MemoryStream();
                    ms.Write(data, 0, data.Length);
                    ms.Flush();
                    // Rewinds so that the DeflateStream reads the compressed data from its first
                    // byte.
                    ms.Position = 0;


                    stream = new DeflateStream(ms, mode, true);

                    MemoryStream msout = new MemoryStream();
                    const int size = 1024;
                    byte[] buffer = new byte[size];
                    int temp = 0;              //解压后获取的数据
                    do
                    {
                        temp = stream.Read(buffer, 0, size);

                        if (temp == 0) temp = stream.Read(buffer, 0, size);
                        msout.Write(buffer, 0, temp);
                    } while (temp != 0);

                    stream.Close();

                    return msout.ToArray();
                }
            }
            catch
            {
                if (stream != null) stream.Close();
                // Any exception during compression or decompression is turned into a null result.
                return null;
            }
            finally
            {
                if (stream != null) stream.Close();
            }
        }

        #endregion

        #region IDataTransfers 成员

        public byte[] GetAllBuffer()
        {
            if (buffer_all != null) return buffer_all;
            return null;
        }
        public void SetBufferLength(int length)
        {
            buffer_length = length;
        }

        public bool ReadNextBuffer()
        {
            if (remain_length > 0)
            {
                // Example: with 2,500 bytes remaining and a chunk size of 1,000, two calls produce
                // full 1,000-byte chunks, a third produces the last 500 bytes, and every later
                // call returns false.
                if (remain_length > buffer_length)
                {
                    buffer_current = new byte[buffer_length];
                    stream.Read(buffer_current, 0, buffer_length);


                    remain_length -= buffer_length;
                }
                else
                {
                    buffer_current = new byte[remain_length];
                    stream.Read(buffer_current, 0, (int)remain_length);

                    remain_length = 0;
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Returns the chunk from the most recent successful ReadNextBuffer call, or null before
        /// the first one.
        /// </summary>
        public byte[] GetCurrentBuffer()
        {
            if (buffer_current != null) return buffer_current;
            return null;
        }
 
        #endregion
    }
}
