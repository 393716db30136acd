using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StmParser;
using Xunit;

namespace Security.Tests
{
    public class StmTests
    {
        /// <summary>
        /// Arguments come in name, text pairs, and each call makes a fresh random directory under
        /// the temp path.
        /// </summary>
        static string Dir(params string[] name_text)
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // Steps by two over the pairs; an odd argument count would read past the end at
            // name_text[i + 1].
            for (var i = 0; i < name_text.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, name_text[i]), name_text[i + 1]);
            return dir;
        }

        /// <summary>
        /// With suppr false the script's SupprIO stays null (see RealIOGoesThroughUser32), so key
        /// and mouse statements act on real input.
        /// </summary>
        static Script Compile(string dir, bool suppr = true)
        {
            var ep = new MiscData.ExecParams();
            ep.hk();
            ep.SupprIO = suppr;
            return new Script(Path.Combine(dir, "Main.sac"), ep);
        }

        // As TestExec runs a script: Output, susp_called and stoped go into one list.
        static List<string> Run(Script s, bool output = true)
        {
            // With output false no Output handler is set, which the OutputStreamEmptyException
            // case relies on.
            var o = new List<string>();
            if (output)
                s.Output = o.Add;
            // Markers share the list with Output, so the order of output and events is checked in
            // one assertion.
            s.susp_called = () => o.Add("%susp_called");
            s.stoped = () => o.Add("%stoped");
            s.Execute();
            return o;
        }

        /// <summary>
        /// Compares only the innermost exception type, so the check does not depend on how the
        /// error is wrapped; no exception at all fails the test.
        /// </summary>
        static Type Innermost(Action a)
        {
            var e = Record.Exception(a);
            Assert.NotNull(e);
            while (e.InnerException != null) e = e.InnerException;
            return e.GetType();
        }

        const string Lib = "!SngDef L num init_only 7\n!SngDef v num read_only\n#f\nOutput \"lib\"\nReturn\n#w\nv=1\nReturn\n";

        /// <summary>
        /// Operands with +r depend on Random and stay unfolded, while literal operands fold to
        /// [Const]; the expected output shows r is 0 at run time, since n=2+r prints 2.
        /// </summary>
        const string Main =
            "!FRef lib.sac\n!SngDef n num none\n!SngDef c str init_only \"const\"\n" +
            "Random r 1\nk=65+r\n" +
            "KeyD k\nKeyD 66\nKeyD 67\nKeyU 67+r\nKeyD 68\nKeyU 68\nKeyP 69+r\nKeyP 70\nKey 71+r 1\nKey 72 1\nKey 72 0\n" +
            "MouseD 1+r\nMouseD 2\nMouseU 2+r\nMouseP 4+r\nMouseP 4\nMouse 2+r 1\nMouse 1 0\n" +
            "MousePos 10+r 20\nGetMousePos x y\nOutput x\nOutput y\nMousePos 30 40\nGetMousePos x y\nOutput x+y\n" +
            "GetKey k a\nGetKey 67+r b\nGetKey 2 m\nGetKeyTrigger 65 t\nGetKeyTrigger 4+r u\n" +
            "Output a\nOutput b\nOutput m\nOutput t\nOutput u\n" +
            "Sleep 1\nSleep r\nn=2+r\nOutput n\nOutput c\nOutput L\n" +
            "Call \"lib.sac#f\"\nCallIf r = 0 \"#g\" \"#h\"\nJumpIf r = 1 \"#h\" \"#end\"\n" +
            "#g\nOutput \"g\"\nReturn\n#h\nOutput \"h\"\nReturn\n#end\nSusp\nHalt\n";

        [Fact]
        public void ScriptWithEveryStatementCompilesPrintsAndRunsWithSuppressedIO()
        {
            var dir = Dir("lib.sac", Lib, "Main.sac", Main);
            var s = Compile(dir);
            var code = s.ToString();
            // "Key 72 1", "Key 72 0" and "Mouse 1 0" show up as KeyD, KeyU and MouseU, and "Output
            // L" becomes the init_only value 7.
            foreach (var c in new[] { "KeyU 68 [Const]", "KeyP 70 [Const]", "KeyD 72 [Const]", "KeyU 72 [Const]",
                "MouseD 2 [Const]", "MouseP 4 [Const]", "MouseU 1 [Const]", "MousePos 30 40 [Const]",
                "GetKey 2 m [Const]", "GetKeyTrigger 65 t [Const]", "Sleep 1 [Const]", "Output \"const\" [Const]", "Output \"7\" [Const]" })
                Assert.Contains(c, code);
            // constant inputs turned into [Const] forms; the others stay as written
            var lines = code.Split('\n');
            foreach (var w in new[] { "KeyD", "KeyU", "KeyP", "Key", "MouseD", "MouseU", "MouseP", "Mouse", "MousePos", "GetKey", "GetKeyTrigger", "Sleep", "Random", "Output" })
                Assert.Contains(lines, l => l.StartsWith(w + " ") && !l.EndsWith("[Const]"));

            var ms = new MemoryStream();
            s.Serialize(ms);
            // Rewind so LoadNew reads the stream from its start; the reloaded script must print
            // the same code.
            ms.Position = 0;
            var ep = s.settings;
            Assert.Equal(code, Script.LoadNew(Path.Combine(dir, "Main.sac"), ms, ep).ToString());

            // Only susp_called and stoped are added by Run, so "%halted" arrives through Output;
            // 70 is 30+40 from the second MousePos.
            Assert.Equal(new[] { "10", "20", "70", "1", "0", "1", "1", "0", "2", "const", "7", "lib", "g", "%susp_called", "%halted", "%stoped" }, Run(s));
            var ks = s.SupprIO.ks;
            // Bit 128 marks a held key and bit 1 flips on each press: 65, pressed once and held,
            // is 129; mouse key 2, pressed, released and pressed, is 128; mouse key 4, pressed
            // twice, is 0.
            Assert.Equal(new byte[] { 1, 128, 0, 129, 129, 1, 1, 1, 1, 129, 1 },
                new[] { 1, 2, 4, 65, 66, 67, 68, 69, 70, 71, 72 }.Select(i => ks[i]).ToArray());
            // Eleven indices are read above and only index 4 is zero, hence 10.
            Assert.Equal(10, ks.Count(b => b != 0)); // no other entry touched
            Assert.Equal(30.0, s.SupprIO.mX);
            Assert.Equal(40.0, s.SupprIO.mY);
        }

        [Theory]
        [InlineData("Foo 1\n", typeof(UndefinedOperNameException))]
        [InlineData("!Foo\n", typeof(UndefinedDirectiveNameException))]
        [InlineData("KeyD 0\n", typeof(InvalidKeyCodeException))]
        [InlineData("Sleep -1\n", typeof(InvalidSleepLengthException))]
        [InlineData("MouseD 3\n", typeof(InvalidMouseKeyCodeException))]
        [InlineData("GetKey 1\n", typeof(InsufficientStmParamCount))]
        [InlineData("!FRef none.sac\n", typeof(RefFileNotFound))]
        [InlineData("!SngDef x int none\n", typeof(InvalidVarTypeException))]
        [InlineData("!SngDef x num rw\n", typeof(InvalidVarAccessTypeException))]
        [InlineData("!SngDef x num init_only\n", typeof(InvalidUseOfConstDefException))]
        [InlineData("!SngDef x num none 1\n", typeof(InvalidUseOfConstDefException))]
        [InlineData("!SngDef x num init_only y\n", typeof(ConstExprExpectedException))]
        [InlineData("!SngDef x num init_only 1\nGetKey 1 x\n", typeof(CannotOverrideConstException))]
        [InlineData("!SngDef x num none\nx=\"s\"\n", typeof(VarDefOtherTException))]
        [InlineData("!FRef lib.sac\nv=2\n", typeof(CannotOverrideReadonlyException))]
        [InlineData("Random y 1\nx=\"a\"-y\n", typeof(ExprParser.CannotSubStringExprException))]
        [InlineData("x=\n", typeof(ExprParser.EmptyExprException))] // a separator that ends the text still splits it
        public void CompileErrorsThrowTheNamedException(string main, Type expected)
        {
            // lib.sac is written for every case so !FRef lib.sac resolves; only none.sac is
            // missing.
            var dir = Dir("lib.sac", Lib, "Main.sac", main);
            Assert.Equal(expected, Innermost(() => Compile(dir)));
        }

        /// <summary>
        /// With r at 0 these reach the same bad values as the compile cases (KeyD 0, Sleep -1,
        /// MouseD 3), but only at run time.
        /// </summary>
        [Theory]
        [InlineData("Random r 1\nKeyD r\n", true, typeof(InvalidKeyCodeException))]
        [InlineData("Random r 1\nSleep r-1\n", true, typeof(InvalidSleepLengthException))]
        [InlineData("Random r 1\nMouseP r+3\n", true, typeof(InvalidMouseKeyCodeException))]
        [InlineData("Output \"x\"\n", false, typeof(OutputStreamEmptyException))]
        public void RunErrorsThrowTheNamedException(string main, bool output, Type expected)
        {
            var s = Compile(Dir("Main.sac", main));
            Assert.Equal(expected, Innermost(() => Run(s, output)));
        }

        [Fact]
        public void ReadOnlyVariableIsWrittenInItsOwnFileAndReadElsewhere()
        {
            // v is written by #w inside lib.sac and only read in Main; writing it in Main is the
            // CannotOverrideReadonlyException case.
            var s = Compile(Dir("lib.sac", Lib, "Main.sac", "!FRef lib.sac\nCall \"lib.sac#w\"\nOutput v\n"));
            Assert.Equal(new[] { "1", "%stoped" }, Run(s));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrappedJumpAndCallKeepTheirKindThroughSaveAndLoad(bool call)
        {
            var s = Compile(Dir("Main.sac", "#a\nOutput \"a\"\n"));
            var bls = s.Blocks.Values.ToArray();
            StmBase stm = call ? (StmBase)new OperWrapedCall(bls[0], bls[0]) : new OperWrapedJump(bls[0], bls[0]);
            var ms = new MemoryStream();
            stm.Save(new BinaryWriter(ms));
            ms.Position = 0;
            // Load gets the same block array so the saved targets resolve; the exact wrapper type
            // must come back.
            Assert.IsType(stm.GetType(), StmBase.Load(new BinaryReader(ms), bls));
        }

        [Fact]
        public void RealIOGoesThroughUser32()
        {
            // Each key and mouse key pressed here is released again, so no real key is left held.
            var s = Compile(Dir("Main.sac",
                "Random r 1\nKeyD 90+r\nGetKey 90 a\nKeyU 90\nGetKey 90+r b\nMousePos 12+r 34\nGetMousePos x y\nMouseD 1\nGetKey 1 c\nMouseU 1+r\n" +
                "Output a\nOutput b\nOutput x\nOutput y\nOutput c\n"), false);
            Assert.Null(s.SupprIO);
            Assert.Equal(new[] { "1", "0", "12", "34", "1", "%stoped" }, Run(s));
        }
    }
}
