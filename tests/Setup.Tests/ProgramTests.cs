using System;
using System.IO;
using Xunit;

namespace QuabeNex.Tests
{
    // 需在 Mono 下以 MONO_IOMAP=all 运行（见 README）
    public class ProgramTests
    {
        [Fact]
        public void IsValidPathImpl_Rules()
        {
            Assert.False(Program.IsValidPathImpl(""));
            Assert.False(Program.IsValidPathImpl(@"C:\a" + Path.GetInvalidPathChars()[0]));
            Assert.False(Program.IsValidPathImpl("C:"));
            Assert.True(Program.IsValidPathImpl(@"C:\青木财会网址导航"));
        }
    }
}
