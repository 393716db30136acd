/*
 * Checks one stage of a directory-based test suite against a settings file named 0.sactd in each
 * test directory. StartTesting treats a directory without that file as a group and tests each
 * subdirectory on its own thread with a fresh tester from Copy; otherwise LoadSettings reads the
 * expected values through GetSettingsDict. TemplatedCompile compiles the main source under a time
 * limit and compares the printed code with the expected code after compiling, after optimizing,
 * and after serializing and reloading, returning the optimized and reloaded scripts. Missing
 * values are appended to the settings file, and mismatches open a dialog that can record, go on or
 * halt. CompTester runs only this stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;

using System.Windows.Forms;

using System.IO;

using System.Threading;

using StmParser;

namespace Test
{
    public abstract class Tester
    {
        /// <summary>
        /// Applied separately to compiling and to optimizing.
        /// </summary>
        public const int TimeToComp = 2000; //In milliseconds

        /// <summary>
        ///test dir and path to its settings file
        ///</summary>
        internal string curr_dir;
        /// <summary>
        /// Set by StartTesting to curr_dir/0.sactd; appends to it are locked on the tester.
        /// </summary>
        internal string sfn;
        //
        /// <summary>
        ///main file name and expected results of the test
        ///</summary>
        internal string main_fname;
        /// <summary>
        /// Expected printed code with '#' escaped; null when #ExpOptCode is missing, and replaced
        /// in TemplatedCompile whenever a new value is recorded or accepted, so the later
        /// comparisons use it.
        /// </summary>
        internal string exp_opt_code;
        /// <summary>
        /// Null means no compile error is expected; an empty value means an error is expected and
        /// its message gets recorded when it occurs.
        /// </summary>
        internal string exp_comp_err;

        public Tester()
        {
            EnsureDefaults();
        }

        public string CurrentDir
        {
            get { return curr_dir; }
            set { curr_dir = value; }
        }

        public string SettingsFileName
        {
            get { return sfn; }
            set { sfn = value; }
        }

        /// <summary>
        /// Another name for the same field as CurrentDir.
        /// </summary>
        public string TestDirectory
        {
            get { return curr_dir; }
            set { curr_dir = value; }
        }

        public string ExpectedOptCode
        {
            get { return exp_opt_code; }
            set { exp_opt_code = value; }
        }

        /// <summary>
        /// Another name for the same field as SettingsFileName.
        /// </summary>
        public string SettingsFilePath
        {
            get { return sfn; }
            set { sfn = value; }
        }

        public string MainFileName
        {
            get { return main_fname; }
            set { main_fname = value; }
        }

        public string ExpectedCompileError
        {
            get { return exp_comp_err; }
            set { exp_comp_err = value; }
        }

        /// <summary>
        /// Only turns null or empty into ""; LoadSettings later sets the expected values back to
        /// null for keys missing from the file.
        /// </summary>
        public void EnsureDefaults()
        {
            if (string.IsNullOrEmpty(curr_dir)) curr_dir = "";
            if (string.IsNullOrEmpty(sfn)) sfn = "";
            if (string.IsNullOrEmpty(main_fname)) main_fname = "";
            if (string.IsNullOrEmpty(exp_opt_code)) exp_opt_code = "";
            if (string.IsNullOrEmpty(exp_comp_err)) exp_comp_err = "";
        }

        /// <summary>
        /// Called by StartTesting once per subdirectory, so threads never share one tester's
        /// fields.
        /// </summary>
        internal abstract Tester Copy();

        /// <summary>
        ///dir - string with test dir
        ///</summary>
        internal abstract void Test(string dir);

        /// <summary>
        ///initialize data
        ///before: TestSuite \Test\
        ///        ├ TestComp \dir\
        ///        │         └ 0.sactd
        ///        └ TestExec \dir\
        ///                  └ 0.sactd
        ///after: curr_dir={\dir\}
        ///       sfn= curr_dir\0.sactd
        ///without 0.sactd every subdirectory is tested in its own thread
        /// </summary>
        internal bool StartTesting(string test_dir)
        {
            curr_dir = test_dir;
            sfn = Path.Combine(test_dir, "0.sactd");

            // True tells the caller to skip its own checks, because this directory only groups
            // others.
            bool is_group = !File.Exists(sfn);
            if (is_group)
            {
                int started = 0; //кол-во запущенных тестов
                // One counter is shared by every started job; the wait below polls every 10 ms
                // until it reaches the number of started threads, and an empty group ends at once
                // with started at 0.
                CompletionCounter done = new CompletionCounter();
                done.done = 0;
                done.done_lock = new object();
                foreach (string dir in Directory.EnumerateDirectories(curr_dir))
                {
                    DirJob job = new DirJob();
                    job.counter = done;
                    job.dir = dir;
                    ThreadJob thread_job = new ThreadJob();
                    thread_job.job = job;
                    thread_job.tester = Copy();
                    started++;
                    new Thread(thread_job.Run).Start();
                }
                while (done.done < started) PABCSystem.PABCSystem.Sleep(10);
            }
            return is_group;
        }

        /// <summary> Parse <b>.sactd</b> file from the path <seealso cref = "Tester.sfn"/> </summary>
        internal Dictionary<string, string> GetSettingsDict()
        {
            // Always true, so a line starting with " #" always ends the value before it.
            bool spaceNeed = true;
            var settings = new Dictionary<string, string>();
            // Settings file format: a line starting with "#" opens an entry and names it, and the
            // following lines up to the next "#" line form its value. A line that starts with " #"
            // ends the value before it but opens no entry, so an entry appended at run time is
            // skipped.
            var lns = PABCSystem.PABCSystem.ReadAllLines(sfn);
            int i = -1;
            while (++i < lns.Length)
            {
                string currs = lns[i];
                // Names keep their '#': for the lines "#MainFName", "A.sac", "#ExpCompErr", "x",
                // "" the result maps "#MainFName" to "A.sac" and "#ExpCompErr" to "x", the
                // trailing empty line trimmed. Lines before the first entry are ignored.
                if (currs.StartsWith("#"))
                {
                    var val = new StringBuilder();
                    string name = currs;
                    while (++i != lns.Length)
                    {
                        currs = lns[i];
                        // Stepping i back lets the outer loop read that line as the next name.
                        if (currs.StartsWith("#") || spaceNeed && currs.StartsWith(" #"))
                        {
                            --i;
                            break;
                        }
                        val.Append(currs + '\n');
                    }
                    // A name that appears twice makes Dictionary.Add throw an ArgumentException.
                    if (!name.StartsWith(" ")) settings.Add(name, val.ToString().TrimEnd("\n".ToCharArray()));
                }
            }
            return settings;
        }

        /// <summary>
        ///before   sfn= curr_dir\0.sactd
        ///after    main_fname
        ///         exp_opt_code
        ///         exp_comp_err
        /// </summary>
        internal virtual Dictionary<string, string> LoadSettings()
        {
            // #MainFName falls back to Main.sac and the two expected values become null when
            // missing, which puts the later checks in recording mode. The dictionary is returned
            // so subclasses can read their own keys.
            var settings = GetSettingsDict();

            if (!settings.TryGetValue("#MainFName", out main_fname)) main_fname = "Main.sac";
            if (!settings.TryGetValue("#ExpOptCode", out exp_opt_code)) exp_opt_code = null;
            if (!settings.TryGetValue("#ExpCompErr", out exp_comp_err)) exp_comp_err = null;

            return settings;
        }

        /// <summary>
        ///before    LoadSettings
        ///after    исходный код разбор-сериализован
        ///         проверка исходного и выходного кода
        ///         проверка ошибки
        ///
        /// возвращает два скрипта: оптимизированный и загруженный заново
        ///
        /// <exception cref="TesterException">exception at compiling</exception>
        /// </summary>
        internal Script[] TemplatedCompile()
        {
            // Stays null when the general catch below handles an exception.
            Script[] res = default;
            try
            {
                CompileState cs = new CompileState();
                cs.tester = this;
                string code;
                {
                    MiscData.ExecParams ep = new MiscData.ExecParams();
                    ep.hk();
                    cs.ep = ep;
                    // The same parameters are later passed to LoadNew for the reloaded script.
                    cs.ep.SupprIO = true;
                    // A true result is treated as running past TimeToComp.
                    if (Program.TimedExecute(new TimedAction(cs.Compile), TimeToComp))
                        throw new TesterException($"{curr_dir}: Error, compiling took too long!\n");
                }
                // Without the escape, a code line starting with '#' would be read by
                // GetSettingsDict as an entry name; trailing newlines are trimmed to match the
                // stored value.
                code = cs.s.ToString().Replace("#", @"\#").TrimEnd("\n".ToCharArray());

                if (exp_opt_code == null)
                {
                    lock (this)
                        File.AppendAllText(sfn, "\n #ExpOptCode\n" + code + "\n");
                    Console.WriteLine($"Warning! .sactd updated for {curr_dir}");
                    // Updating the field makes the optimize and serialize checks below compare
                    // against the code just recorded.
                    exp_opt_code = code;
                }
                else if (code != exp_opt_code)
                {
                    switch (MessageBox.Show
                    (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                    "\n\n\nexp:\n" + exp_opt_code +
                    "\n\n\ngot:\n" + code +
                    "\n\n\nUpdate expected code?", "Wrong code", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                            lock (this)
                                File.AppendAllText(sfn, "\n #ExpOptCode\n" + code + "\n");
                            Console.WriteLine($"%Warning! .sactd updated for {curr_dir}");
                            exp_opt_code = code;
                            break;
                        case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                    }
                }

                PABCExtensions.ResultAction optimize = PABCExtensions.PABCExtensions.auc(new PABCExtensions.OptimizeFunc(cs.s.Optimize), 10);
                if (Program.TimedExecute(optimize != null ? new TimedAction(optimize.Invoke) : null, TimeToComp))
                    throw new TesterException($"{curr_dir}: Error, optimizing took too long!\n");

                code = cs.s.ToString().Replace("#", @"\#").TrimEnd("\n".ToCharArray());
                // The optimized code is compared with the same expected text as the unoptimized
                // code; a mismatch can only be shown or halt the program, not recorded.
                if (code != exp_opt_code)
                {
                    switch (MessageBox.Show
                                    (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                                    "\n\n\nexp:\n" + exp_opt_code +
                                    "\n\n\ngot:\n" + code + "\n", "Wrong code after optimizing", MessageBoxButtons.OKCancel))
                    {
                        case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                    }
                }

                MemoryStream memFile = new MemoryStream();
                cs.s.Serialize(memFile);
                // Rewinding lets LoadNew read from the start rather than from where Serialize left
                // the position.
                memFile.Position = 0;
                Script clearS = Script.LoadNew(Path.GetFullPath(Path.Combine(curr_dir, main_fname)), memFile, cs.ep);

                code = clearS.ToString().Replace("#", @"\#").TrimEnd("\n".ToCharArray());
                if (code != exp_opt_code)
                {
                    switch (MessageBox.Show
                            (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                            "\n\n\nexp:\n" + exp_opt_code +
                            "\n\n\ngot:\n" + code + "\n", "Wrong code after serializing", MessageBoxButtons.OKCancel))
                    {
                        case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                    }
                }

                // Reached only when nothing above threw, so an expected compile error that never
                // occurred fails the test.
                if (exp_comp_err != null)
                    throw new TesterException($"{curr_dir}: Error, expected error not found\n");

                // The second script is built only from the serialized form; both go on to the
                // execution stage.
                res = new Script[] { cs.s, clearS };
            }
            catch (TesterException e1)
            {
                // Throwing from this catch skips the general catch below, so timeouts and a
                // missing expected error reach the caller's TesterException handler instead of
                // HandleCompileError.
                throw new TesterException(e1.Message);
            }
            catch (Exception e)
            {
                // After this, res stays null, which the execution stage reads as nothing to run.
                HandleCompileError(e);
            }
            return res;
        }

        /// <summary>
        /// Uses the innermost exception's message: with no expected error, a dialog offers to
        /// record it; an empty expected error is filled in silently; a different text is shown
        /// beside the expected one; an equal text does nothing, so the expected failure counts as a
        /// pass. Yes appends, No goes on, Cancel halts.
        /// </summary>
        public void HandleCompileError(Exception e)
        {
            #region Insert Error
            Exception inner = e;
            while (inner.InnerException != null) inner = inner.InnerException;
            string msg = inner.Message;
            if (exp_comp_err == null)
            {
                switch (MessageBox.Show
                        (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                        "\n\n\ncode:\n" + exp_opt_code +
                        "\n\n\nerror:\n" + e.ToString() +
                        "\n\n\nAdd this to expected errors?", "Unexpected Exception", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        // The header has a leading space, so GetSettingsDict does not load this
                        // entry until the file is edited.
                        lock (this)
                            File.AppendAllText(sfn, "\n #ExpCompErr\n" + msg + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {curr_dir}\n");
                        break;
                    case DialogResult.Cancel:
                        PABCSystem.PABCSystem.Halt();
                        break;
                }
            }
            else if (exp_comp_err == "")
            {
                lock (this)
                    File.AppendAllText(sfn, "\n #ExpCompErr\n" + msg + "\n");
                Console.WriteLine($"Warning! .sactd updated for {curr_dir}\n");
            }
            else if (exp_comp_err != msg)
            {
                switch (MessageBox.Show
                                (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                                "\n\n\ncode:\n" + exp_opt_code +
                                "\n\n\nexp:\n" + exp_comp_err +
                                "\n\n\ngot:\n" + msg +
                                "\n\n\nerror:\n" + e.ToString() +
                                "\n\n\nAdd this to expected errors?", "Wrong error text", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        lock (this)
                            File.AppendAllText(sfn, "\n #ExpCompErr\n" + msg + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {curr_dir}\n");
                        break;
                    case DialogResult.Cancel:
                        PABCSystem.PABCSystem.Halt();
                        break;
                }
            }
            #endregion
        }

    }

    /// <summary>
    ///the derivated Tester for TestComp
    /// </summary>
    public class CompTester : Tester
    {
        internal override Tester Copy()
        {
            return new CompTester();
        }

        /// <summary> Testing TestComp dir </summary>
        internal void Test()
        {
            Test(Path.Combine("TestSuite", "TestComp"));
        }

        /// <summary> testing one TestComp dir </summary>
        internal override void Test(string dir)
        {
            try
            {
                if (StartTesting(dir)) return;
                LoadSettings();
                // Only the compile checks run here; the returned scripts are dropped.
                TemplatedCompile();
            }
            catch (TesterException e)
            {
                Console.WriteLine($"{e.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {dir}: {e}");
            }
        }
    }/* class CompTester*/
}
