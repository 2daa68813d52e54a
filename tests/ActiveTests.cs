/*
 * Tests the Active reader and ReaderDataComplete packets, running each port test against a bash
 * stub that makes a pair of port files. ReaderEnd starts the stub, waits for both files and opens
 * the reader-side port, so a test can read the bytes Active writes and write packets for Active to
 * parse. Setting tests open with configuration 27, which has all four setting bits on, and check
 * that each Set writes the full byte. Packet tests cover hex tags, cut packets, status parsing and
 * the Battery OK text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// Each port test starts its own stubs/reader; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteNor.Reader.Tests
{
    /// <summary>The reader's end of a port pair made by stubs/reader N in the working folder.</summary>
    sealed class ReaderEnd : IDisposable
    {
        /// <summary>
        /// The bash process running the stub; Dispose kills it and waits for it after closing the
        /// port.
        /// </summary>
        readonly Process stub;
        public readonly SerialPort Port;

        public ReaderEnd(int n)
        {
            // Files left by an earlier run are removed first, so the wait loop below passes only
            // once this stub has made them.
            File.Delete("COM" + n);
            File.Delete("reader" + n);
            stub = Process.Start("bash", new[] { Path.Combine(AppContext.BaseDirectory, "../../../../stubs/reader"), n.ToString() });
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms and fails the test after 5 s if either file is still missing.
            while (!(File.Exists("COM" + n) && File.Exists("reader" + n)))
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "stubs/reader did not make its ports");
                Thread.Sleep(20);
            }
            // The 5 s read timeout makes a ReadByte that gets no byte fail the test instead of
            // hanging.
            Port = new SerialPort("reader" + n, 115200) { ReadTimeout = 5000 };
            Port.Open();
        }

        public void Dispose()
        {
            Port.Close();
            stub.Kill();
            stub.WaitForExit();
        }
    }

    public class ActiveTests
    {
        [Fact]
        public void OpeningWithAConfigurationWritesItsByte()
        {
            using var reader = new ReaderEnd(11);
            new Active(11, (char)25);
            Assert.Equal(25, reader.Port.ReadByte());
        }

        [Fact]
        public void OpeningWithoutAConfigurationWritesNothing()
        {
            using var reader = new ReaderEnd(12);
            new Active(12).SetVerbose();
            // With no configuration, the first byte seen must be the 2 that SetVerbose writes; any
            // byte sent on opening would be read here instead.
            Assert.Equal(2, reader.Port.ReadByte());
        }

        // Every setting bit starts on; Set(…, 0) must clear only its own bit and Set(…, 1) set it
        // again, each writing the whole byte, and Get returns the masked bit.
        static void AssertSetting(int n, int bit, Action<Active, int> set, Func<Active, int> get)
        {
            using var reader = new ReaderEnd(n);
            // 27 is 16+8+2+1, so all four setting bits are on; clearing bit 16, for example, must
            // write 11.
            var active = new Active(n, (char)27);
            Assert.Equal(27, reader.Port.ReadByte());
            set(active, 0);
            Assert.Equal(27 - bit, reader.Port.ReadByte());
            Assert.Equal(0, get(active));
            set(active, 1);
            Assert.Equal(27, reader.Port.ReadByte());
            Assert.Equal(bit, get(active));
        }

        [Fact]
        public void VerboseIsBitTwo() => AssertSetting(13, 2, (a, v) => a.SetVerbose(v), a => a.GetVerbose());

        [Fact]
        public void RangeIsBitSixteen() => AssertSetting(14, 16, (a, v) => a.SetRange(v), a => a.GetRange());

        [Fact]
        public void BeeperIsBitOneAndOnWhenClear() => AssertSetting(15, 1, (a, v) => a.SetBeeperPower(v), a => a.GetBeeperPower());

        [Fact]
        public void ReaderPowerIsBitEightAndOnWhenClear() => AssertSetting(16, 8, (a, v) => a.SetReaderPower(v), a => a.GetReaderPower());

        [Fact]
        public void HexPacketsRaiseTagDataAndCutPacketsWaitForTheirRest()
        {
            using var reader = new ReaderEnd(17);
            var active = new Active(17);
            // The 500 ms wait lets Active read this packet before a handler exists, so the first
            // tag taken below must be 123456, not 654321.
            reader.Port.Write("65432101\r\n");  // no handler yet: dropped
            Thread.Sleep(500);
            var tags = new BlockingCollection<ReaderDataComplete>();
            active.TagData += (source, e) => tags.Add(e);

            // OK and Reader ready are not hex, so they raise nothing; ABCDEF0 is cut short and
            // must wait for its rest.
            reader.Port.Write("12345601\r\nOK\r\nReader ready\r\nABCDEF0");
            Assert.True(tags.TryTake(out var first, 5000));
            Assert.Equal("123456", first.TagDataString);
            Assert.True(first.BatteryOK);

            // Completes ABCDEF02; status 02 has bit 2 set, so the battery is low.
            reader.Port.Write("2\r\n");
            Assert.True(tags.TryTake(out var second, 5000));
            Assert.Equal("ABCDEF", second.TagDataString);
            Assert.False(second.BatteryOK);
        }
    }

    public class ReaderDataCompleteTests
    {
        [Fact]
        public void ReadsTenCharacterPacketsAndKeepsOthersWhole()
        {
            var tag = new ReaderDataComplete("12345601\r\n");
            Assert.Equal("123456", tag.TagDataString);
            Assert.True(tag.BatteryOK);

            // This packet is not ten characters long, so the whole text is the tag, and Battery OK
            // after the first character sets BatteryOK.
            var other = new ReaderDataComplete("888301C5DF2 Battery OK\r\n");
            Assert.Equal("888301C5DF2 Battery OK\r\n", other.TagDataString);
            Assert.True(other.BatteryOK);
        }

        /// <summary>
        /// Hex letters count as numeric; text with other letters does not.
        /// </summary>
        [Theory]
        [InlineData("ABCDEF", true)]
        [InlineData("Reader", false)]
        public void IsNumericReadsHex(string text, bool numeric) => Assert.Equal(numeric, Active.IsNumeric(text));

        // The status pair is decimal and its bit 2 set means a low battery.
        [Theory]
        [InlineData("12345610\r\n", false)]
        [InlineData("12345604\r\n", true)]
        public void StatusBitTwoMeansLowBattery(string packet, bool ok) => Assert.Equal(ok, new ReaderDataComplete(packet).BatteryOK);

        /// <summary>
        /// 0A is not decimal, so parsing the status throws; read as decimal, 10 is 8+2 with bit 2
        /// set, while as hex it would be 16 with bit 2 clear.
        /// </summary>
        [Fact]
        public void NonDecimalStatusThrows() => Assert.Throws<FormatException>(() => new ReaderDataComplete("1234560A\r\n"));

        /// <summary>
        /// Battery OK at the very start, or missing entirely, leaves BatteryOK false.
        /// </summary>
        [Theory]
        [InlineData("Battery OK\r\n")]
        [InlineData("888301C5DF2\r\n")]
        public void BatteryOkMustFollowTheFirstCharacter(string packet) => Assert.False(new ReaderDataComplete(packet).BatteryOK);
    }
}
