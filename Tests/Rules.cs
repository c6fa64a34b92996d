/*
 * Tests two folder rules of Installation directly, without starting a process: Same compares paths
 * ignoring case and trailing backslashes, and Target throws an IOException with the invalid-folder
 * message for each malformed folder in the theory.
 */
using System.IO;
using Xunit;

public class Rules
{
    [Fact]
    public void SameIgnoresCaseAndTrailingBackslashesOnly()
    {
        Assert.True(Installation.Same("D:\\Work Bot\\", "d:\\work bot"));
        Assert.False(Installation.Same("D:\\Work Bot", "D:\\Work Bot 2"));
    }

    [Theory]
    [InlineData("D:")]
    [InlineData("Work Bot\\x")]
    [InlineData("D:/Apps")]
    [InlineData("1:\\Apps")]
    [InlineData("D:\\Apps\"x")]
    [InlineData("D:\\Apps\\a:b")]
    [InlineData("D:\\Apps\\..\\x")]
    public void TargetRejectsMalformedFolders(string folder)
    {
        Assert.Equal("请选择本地磁盘上的有效文件夹。", Assert.Throws<IOException>(() => Installation.Target(folder)).Message);
    }
}
