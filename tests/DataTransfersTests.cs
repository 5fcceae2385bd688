/*
 * Integration tests that start the service executable in a child process, wait for its console
 * banner, then call it over net.tcp to check the whole-buffer and chunked transfers. xUnit shares
 * one ServiceProcess across every test in the class, so the service starts once and is killed when
 * the class finishes. The chunk test also checks that a second connection starts reading from the
 * first chunk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Text;
using Xunit;

namespace WCFDataTransfers
{
    /// <summary>
    /// Starts the built WCFDataTransfers.exe under mono, as a user does, and ends it afterwards.
    /// </summary>
    public class ServiceProcess : IDisposable
    {
        private readonly Process process;
        public readonly string Output;

        public ServiceProcess()
        {
            // The path of the assembly holding IDataTransfers is quoted so that a path with spaces
            // stays one argument to mono.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(IDataTransfers).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Mono writes the banner in the locale's encoding, as on a UTF-8 terminal.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            process = Process.Start(start);

            // The banner is written once the host is open.
            StringBuilder output = new StringBuilder();
            int c;
            // The loop reads one character at a time and stops once the text ends with six dots,
            // so the constructor blocks until the host is ready. If the process exits first, Read
            // returns -1 and the loop stops, leaving the partial text in Output.
            while (!output.ToString().EndsWith("......") && (c = process.StandardOutput.Read()) >= 0)
                output.Append((char)c);
            Output = output.ToString();
        }

        public IDataTransfers Connect()
        {
            // The default quotas would reject the large buffers these tests fetch, so both size
            // limits are raised to the maximum.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // Each call builds a new channel, which the chunk test uses as an independent client.
            return new ChannelFactory<IDataTransfers>(binding, "net.tcp://localhost:8000/DataTransfers").CreateChannel();
        }

        public void Dispose()
        {
            // The fixture waits after killing the process so that it has ended before disposal
            // returns.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class DataTransfersTests : IClassFixture<ServiceProcess>
    {
        private readonly ServiceProcess service;

        public DataTransfersTests(ServiceProcess service)
        {
            this.service = service;
        }

        [Fact]
        public void StartedServiceAnnouncesItself()
        {
            Assert.EndsWith("服务中......", service.Output);
        }

        [Fact]
        public void GetAllBufferReturnsTheSerializedSampleDataSet()
        {
            DataSet set = (DataSet)new BinaryFormatter().Deserialize(new MemoryStream(service.Connect().GetAllBuffer()));

            Assert.Equal("test", set.DataSetName);
            DataTable table = set.Tables["test"];
            Assert.Equal(100000, table.Rows.Count);
            Assert.All(table.Rows.Cast<DataRow>(), row => Assert.Equal("测试数据 !", row["test"]));
        }

        [Fact]
        public void ChunksJoinToTheCompressedBytesAndEachClientStartsAtTheFirst()
        {
            const int length = 100000;
            IDataTransfers client = service.Connect();
            // Before SetBufferLength or any read, the current buffer is null.
            Assert.Null(client.GetCurrentBuffer());
            client.SetBufferLength(length);

            MemoryStream joined = new MemoryStream();
            List<int> sizes = new List<int>();
            while (client.ReadNextBuffer())
            {
                byte[] chunk = client.GetCurrentBuffer();
                sizes.Add(chunk.Length);
                joined.Write(chunk, 0, chunk.Length);

                // After the first chunk only, a second client reads its first chunk and must get
                // the same bytes, showing the read position is not shared.
                if (sizes.Count == 1)
                {
                    IDataTransfers other = service.Connect();
                    other.SetBufferLength(length);
                    Assert.True(other.ReadNextBuffer());
                    Assert.Equal(chunk, other.GetCurrentBuffer());
                }
            }
            Assert.False(client.ReadNextBuffer());

            Assert.True(sizes.Count > 1);
            // Every chunk but the last is full. For example, 250000 compressed bytes would arrive
            // as 100000, 100000 and 50000.
            Assert.All(sizes.Take(sizes.Count - 1), size => Assert.Equal(length, size));
            Assert.InRange(sizes.Last(), 1, length);

            joined.Position = 0;
            MemoryStream inflated = new MemoryStream();
            // The joined chunks are raw deflate data that must inflate to exactly the bytes
            // GetAllBuffer returns.
            new DeflateStream(joined, CompressionMode.Decompress).CopyTo(inflated);
            Assert.Equal(client.GetAllBuffer(), inflated.ToArray());
        }
    }
}
