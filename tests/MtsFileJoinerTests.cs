// Mono's Windows Forms is not thread-safe: two forms built at once can fail to build their file dialogs.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TsRemux.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using Xunit;

    public class MtsFileJoinerTests
    {
        /// <summary>
        /// FileJoinner is private, so it is invoked by reflection on a fresh form; the out argument
        /// comes back in args[2].
        /// </summary>
        private static bool FileJoinner(string[] filesPath, string outputPath, out string message)
        {
            object[] args = { filesPath, outputPath, null };
            MethodInfo method = typeof(MtsFileJoiner).GetMethod("FileJoinner", BindingFlags.NonPublic | BindingFlags.Instance);
            bool result = (bool) method.Invoke(new MtsFileJoiner(), args);
            message = (string) args[2];
            return result;
        }

        [Fact]
        public void JoinsInListOrderIntoANewFolderAndKeepsAnEarlierResult()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Names run opposite to list order, so the result shows the join follows the list, not
            // the names.
            string first = Path.Combine(dir, "2.mts");
            string second = Path.Combine(dir, "1.mts");
            File.WriteAllBytes(first, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(second, new byte[] { 4, 5 });
            // This folder does not exist yet; the join must create it.
            string output = Path.Combine(dir, "out");
            string message;

            Assert.True(FileJoinner(new[] { first, second }, output, out message), message);
            string joined = Path.Combine(output, "MTS合并视频文件.mts");
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(joined));

            // Overwriting the first result checks that a second join leaves it alone and writes to
            // a name with a number added.
            File.WriteAllBytes(joined, new byte[] { 9 });
            Assert.True(FileJoinner(new[] { first, second }, output, out message), message);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(joined));
            string[] files = Directory.GetFiles(output, "MTS合并视频文件*.mts");
            Assert.Equal(2, files.Length);
            string later = Array.Find(files, f => f != joined);
            Assert.Matches(@"MTS合并视频文件\d+\.mts$", later);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(later));
        }

        [Fact]
        public void MissingFilesOrFolderAndAFailedCopyAreReported()
        {
            string message;
            Assert.False(FileJoinner(null, "out", out message));
            Assert.Equal("没有指定合并文件", message);
            Assert.False(FileJoinner(new string[0], "out", out message));
            Assert.Equal("没有指定合并文件", message);
            Assert.False(FileJoinner(new[] { "a.mts" }, "", out message));
            Assert.Equal("没有指定输出目录", message);

            // This folder is never created and the only input is missing, so the copy step fails
            // with the prefixed message.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.False(FileJoinner(new[] { Path.Combine(dir, "missing.mts") }, dir, out message));
            Assert.StartsWith("执行文件合并Dos命令失败：", message);
        }
    }
}
