/*
 * Round-trips values through WriteIni and ReadIni and checks how ConcatKeyAndValue joins pairs.
 */
using Xunit;

namespace EWaybillPrintEx.Tests
{
    public class ToolTests
    {
        [Fact]
        public void WriteIniThenReadIniGivesTheValue()
        {
            Tool.WriteIni("ToolTests", "Section", "Url", "ws://127.0.0.1:1");
            Tool.WriteIni("ToolTests", "Section", "Other", "其他");
            // Rewriting Url must replace the old value and leave Other untouched; the Chinese
            // values check that non-ASCII text survives.
            Tool.WriteIni("ToolTests", "Section", "Url", "菜鸟打印");

            Assert.Equal("菜鸟打印", Tool.ReadIni("ToolTests", "Section", "Url"));
            Assert.Equal("其他", Tool.ReadIni("ToolTests", "Section", "Other"));
            Assert.Equal("", Tool.ReadIni("ToolTests", "Section", "NeverWritten"));
        }

        [Fact]
        public void ConcatKeyAndValueJoinsPairs()
        {
            Assert.Equal("a=1&b=2", Tool.ConcatKeyAndValue("a", "1", "b", "2"));
            // With an odd count, the last key stands alone without "=".
            Assert.Equal("a=1&b", Tool.ConcatKeyAndValue("a", "1", "b"));
            Assert.Equal("", Tool.ConcatKeyAndValue());
            Assert.Equal("", Tool.ConcatKeyAndValue(null));
        }
    }
}
