using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class TestProgramTests
    {
        /// <summary>
        /// CreateDirectory also creates a missing parent, so the group directory needs no setup.
        /// </summary>
        static string NewTestDir(string parent, string script, string sactd)
        {
            var dir = Path.Combine(parent, Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Main.sac"), script);
            File.WriteAllText(Path.Combine(dir, "0.sactd"), sactd);
            return dir;
        }

        [Fact]
        public void ExecTesterRecordsCodeAndOutputOfANewTest()
        {
            var dir = NewTestDir(Path.GetTempPath(), "#start\nOutput \"hi\"\n", "#MainFName\nMain.sac\n");
            // Results are appended to 0.sactd in the test directory.
            new Test.ExecTester().Test(dir);
            var sactd = File.ReadAllText(Path.Combine(dir, "0.sactd"));
            // the appended entries leave the entry before them whole
            var t = new Test.ExecTester { SettingsFileName = Path.Combine(dir, "0.sactd") };
            t.LoadSettings();
            Assert.Equal("Main.sac", t.MainFileName);
            Assert.Contains("\n #ExpOptCode\n", sactd);
            // A recorded code line starting with # is stored with a backslash before it.
            Assert.Contains("\\#start", sactd);
            // the optimized and the reloaded script both run and record their output
            Assert.Equal(2, sactd.Split(new[] { "\n #ExpOtp\nhi\n" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void GroupDirRunsEverySubdirAndCompileErrorIsRecordedByItsInnermostMessage()
        {
            var group = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var ok = NewTestDir(group, "Output \"a\"\n", "");
            // This directory's settings already expect a compile error.
            var bad = NewTestDir(group, "NoSuchStatement 1\n", "#ExpCompErr\n");
            new Test.CompTester().Test(group);
            Assert.Contains("\n #ExpCompErr\n", File.ReadAllText(Path.Combine(bad, "0.sactd")));
            Assert.DoesNotContain("Exception in", File.ReadAllText(Path.Combine(bad, "0.sactd")));
            Assert.Contains("\n #ExpOptCode\n", File.ReadAllText(Path.Combine(ok, "0.sactd")));
        }

        [Fact]
        public void TimedExecuteReportsTheLimitAndPassesExceptionsOn()
        {
            // True means the action outlived the 50 ms limit; an exception from the action comes
            // back with its message unchanged.
            Assert.True(Test.Program.TimedExecute(() => System.Threading.Thread.Sleep(5000), 50));
            Assert.False(Test.Program.TimedExecute(null, 50));
            var e = Assert.Throws<System.InvalidOperationException>(() => Test.Program.TimedExecute(() => throw new System.InvalidOperationException("x"), 1000));
            Assert.Equal("x", e.Message);
        }
    }
}
