using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using FensaZa.UsbDevice;
using Xunit;
using static FensaZa.UsbDevice.Command;

namespace FensaZa.Tests
{
    public class CommandTests
    {
        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');

        private static byte[] Bytes(string hex) => hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

        [Theory]
        [InlineData(CmdType.StartFactoryMode, "03 10 00 13")]
        [InlineData(CmdType.StartDfuMode, "03 11 00 14")]
        [InlineData(CmdType.StartRecordMode, "03 12 00 15")]
        public void ModeCommandFramesHoldLengthTypeAndChecksum(CmdType type, string frame)
        {
            Assert.Equal(frame, Hex(new Command(type).Buffer));
        }

        [Theory]
        [InlineData("03 13 81 97", DolbyOption.CertMode, true)]
        [InlineData("04 13 82 01 9A", DolbyOption.BassMgmnt, true)]
        [InlineData("07 13 83 3F 80 00 00 5C", DolbyOption.LfeComp, 0f)]
        // Clamped to +24 dB, and 3.2 dB rounded to 3 dB, the nearest half-dB step.
        [InlineData("07 13 83 41 7D 95 3A 2A", DolbyOption.LfeComp, 30f)]
        [InlineData("07 13 85 3F B4 CE 08 68", DolbyOption.SubScaler, 3.2f)]
        [InlineData("05 13 86 03 FF A0", DolbyOption.BassMute, Position.RS, true)]
        [InlineData("08 13 87 04 3F 00 4D CE 00", DolbyOption.LevelTrim, Position.C, -6f)]
        public void DolbyOptionFramesFollowTheirParameterForm(string frame, params object[] parameters)
        {
            Assert.Equal(frame, Hex(new Command(CmdType.DolbyCertMode, parameters).Buffer));
        }

        [Fact]
        public void DolbyOptionWithTheWrongParameterTypeIsRefused()
        {
            Assert.Throws<Exception>(() => new Command(CmdType.DolbyCertMode, DolbyOption.LfeComp, true));
        }

        [Fact]
        public void CustomCommandTakesItsTypeFromTheFirstByte()
        {
            var cmd = new Command(CmdType.Custom, new byte[] { 0xAA, 0xBB, 0xAC });

            Assert.Equal("04 AA BB AC 15", Hex(cmd.Buffer));
            Assert.Equal((CmdType)0xAA, cmd.Type);
        }

        [Fact]
        public void ParseCommandReplyReadsTypeAndErrorCode()
        {
            ErrorCode errCode;

            Assert.Equal(CmdType.StartFactoryMode, ParseCommandReply(Bytes("04 10 00 00 14"), 0, out errCode));
            Assert.Equal(ErrorCode.NoError, errCode);

            Assert.Equal(CmdType.DolbyCertMode, ParseCommandReply(Bytes("55 66 04 13 FF 07 1D"), 2, out errCode));
            Assert.Equal(ErrorCode.ParameterOutOfRange, errCode);
        }

        [Theory]
        [InlineData("04 10 00 00 15", "CRC error")]
        [InlineData("04 10 00", "Command reply length < 4 bytes")]
        [InlineData("04 10 00 00", "Command reply length < 5 bytes")]
        public void ParseCommandReplyRefusesABadReply(string reply, string message)
        {
            ErrorCode errCode;
            Assert.Equal(message, Assert.Throws<Exception>(() => ParseCommandReply(Bytes(reply), 0, out errCode)).Message);
        }

        [Fact]
        public void ToTraceShowsOneFrameAndItsLength()
        {
            int length;

            Assert.Equal("03 10 00 13 ", ToTrace(Bytes("FF 03 10 00 13 05 12"), 1, out length));
            Assert.Equal(4, length);
        }

        [Fact]
        public void ShippedCustomCommandsGiveTheFramesSent()
        {
            var groups = Common.Utilities.XmlFileToObject<ObservableCollection<CustomGroup>>(Path.Combine(AppContext.BaseDirectory, "CustomCommands.xml"));
            var frames = groups.SelectMany(g => g.Commands).Select(c => Hex(new Command(CmdType.Custom, c.Data).Buffer));

            Assert.Equal(new[] { "HDMI commands", "AUX commands" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { "04 AA BB AC 15", "05 0A 56 32 55 EC", "05 01 02 03 08 13", "05 23 45 67 89 5D" }, frames);
        }
    }
}
