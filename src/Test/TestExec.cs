/*
 * Runs the execution stage of a directory test: the compile stage yields an optimized and a
 * reloaded script, both are executed in parallel, and each run's collected output and any
 * exception are checked against the expected values in the directory's settings file.
 * ExecTester.Test drives the flow, DirRunner wraps each script in a ScriptRunner action, and
 * TemplatedExecute binds the script's callbacks to an ExecRun while an ExecState judges any
 * exception. Both runs share one ExecTester, so they read the same expected values and lock on it
 * when appending. Mismatches open a dialog that can record the new value, go on or halt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using System.IO;


using StmParser;

namespace Test
{
    /// <summary>
    /// error handling for one executed script
    /// </summary>
    public class ExecState
    {
        /// <summary>
        /// Must be set before HandleExecError runs, since the expected values, directory and
        /// settings path are all read from it.
        /// </summary>
        public ExecTester Owner;
        public Script Script;

        public ExecState(Script script)
        {
            Script = script;
        }

        /// <summary>
        /// Leaves Script and Owner null; both must be assigned before use.
        /// </summary>
        protected internal ExecState()
        {
        }

        /// <summary>
        /// Compares the innermost exception's message, so wrapper exceptions do not change the
        /// recorded text. With no expected error, a dialog offers to record it; an empty expected
        /// error is filled in without asking; a different text is shown beside the expected one; an
        /// equal text does nothing, so the expected failure counts as a pass. Yes appends, No goes
        /// on, Cancel halts.
        /// </summary>
        public void HandleExecError(Exception e)
        {
            #region Insert Error
            Exception inner = e;
            while (inner.InnerException != null) inner = inner.InnerException;
            string msg = inner.Message;
            if (Owner.exp_exec_err == null)
            {
                switch (MessageBox.Show
                        (Owner.curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(Owner.curr_dir, Owner.main_fname)).Trim("\n".ToCharArray()) +
                        "\n\n\ncode:\n" + Owner.exp_opt_code +
                        "\n\n\nerror:\n" + e.ToString() +
                        "\n\n\nAdd this to expected errors?", "Unexpected Exception when executing", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        // The two parallel runs share this Owner, so their appends to one settings
                        // file are serialized on it.
                        lock (Owner)
                            File.AppendAllText(Owner.sfn, "\n #ExpExecErr\n" + msg + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {Owner.curr_dir}\n");
                        break;
                    case DialogResult.Cancel:
                        PABCSystem.PABCSystem.Halt();
                        break;
                }
            }
            else if (Owner.exp_exec_err == "")
            {
                // An entry that is present but empty records the message without a dialog.
                lock (Owner)
                    File.AppendAllText(Owner.sfn, "\n #ExpExecErr\n" + msg + "\n");
                Console.WriteLine($"Warning! .sactd updated for {Owner.curr_dir}");
            }
            else if (Owner.exp_exec_err != msg)
            {
                switch (MessageBox.Show
                        (Owner.curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(Owner.curr_dir, Owner.main_fname)).Trim("\n".ToCharArray()) +
                        "\n\n\ncode:\n" + Owner.exp_opt_code +
                        "\n\n\nexp:\n" + Owner.exp_exec_err +
                        "\n\n\ngot:\n" + msg +
                        "\n\n\nerror:\n" + e.ToString() +
                        "\n\n\nAdd this to expected errors?", "Wrong error text", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        lock (Owner)
                            File.AppendAllText(Owner.sfn, "\n #ExpExecErr\n" + msg + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {Owner.curr_dir}\n");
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
    /// collects the output of one executed script
    /// </summary>
    public class ExecRun
    {
        /// <summary>
        /// Must be set before Run; TemplatedExecute binds its Script's callbacks to this object.
        /// </summary>
        public ExecState Context;
        public StringBuilder Output;

        public void Run()
        {
            Context.Script.Execute();
        }

        public void OnStopped()
        {
            // Markers like this become part of the compared output, so the expected output must
            // contain them.
            Output.Append("%stoped\n");
        }

        public void OnSuspended()
        {
            Output.Append("%susp_called\n");
        }

        public void OnOutput(string text)
        {
            // Each text gets a trailing newline; TemplatedExecute trims the final ones, so outputs
            // "a" then "b" are compared as "a\nb".
            Output.Append(text);
            Output.Append("\n");
        }
    }

    /// <summary>
    /// creates the executors of the scripts of one dir
    /// </summary>
    public class DirRunner
    {
        public ExecTester Owner;
        public string dir;

        public void Init()
        {
            if (string.IsNullOrEmpty(dir)) dir = "";
        }

        public DirRunner(string _dir)
        {
            Init();
            dir = _dir;
        }

        protected internal DirRunner()
        {
            Init();
        }

        /// <summary>
        /// Each script gets its own ScriptRunner sharing this DirRunner and its Owner; the bound
        /// Run is returned as the Action that Parallel.Invoke calls.
        /// </summary>
        public Action CreateAction(Script s)
        {
            ScriptRunner runner = new ScriptRunner();
            runner.Parent = this;
            runner.Script = s;
            return runner.Run;
        }
    }

    /// <summary>
    /// parallel executor of one script
    /// </summary>
    public class ScriptRunner
    {
        public Script Script;
        public DirRunner Parent;

        /// <summary>
        /// Catches and prints every exception, so Parallel.Invoke in Test never sees one from a
        /// script run.
        /// </summary>
        public void Run()
        {
            try
            {
                Parent.Owner.TemplatedExecute(Script);
            }
            catch (TesterException e)
            {
                Console.WriteLine($"{e.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {Parent.dir}: {PABCSystem.PABCSystem._ObjectToString(e)}");
            }
        }
    }

    /// <summary>
    ///the derivated Tester for TestExec
    ///with added a function for output
    /// </summary>
    public class ExecTester : Tester
    {
        #region fields
        /// <summary>
        /// Null when #ExpOtp is missing from the settings, which makes the run record its output.
        /// </summary>
        internal string exp_otp;
        /// <summary>
        /// Null when #ExpExecErr is missing, meaning a run must end without an exception.
        /// </summary>
        internal string exp_exec_err;

        /// <summary>
        /// A run past this limit has the %aborted marker added to its output.
        /// </summary>
        public const int TimeToExec = 5000; //In milliseconds
        #endregion fields

        public ExecTester()
        {
            InitDefaults();
        }

        public string ExpectedOutput
        {
            get { return exp_otp; }
            set { exp_otp = value; }
        }

        public string ExpectedExecError
        {
            get { return exp_exec_err; }
            set { exp_exec_err = value; }
        }

        /// <summary>
        /// The "" set here lasts only until LoadSettings, which sets each field to null when its
        /// key is missing.
        /// </summary>
        public void InitDefaults()
        {
            if (string.IsNullOrEmpty(exp_otp)) exp_otp = "";
            if (string.IsNullOrEmpty(exp_exec_err)) exp_exec_err = "";
        }

        /// <summary>
        /// StartTesting calls this once per subdirectory, so each thread gets a fresh tester
        /// without loaded settings.
        /// </summary>
        internal override Tester Copy()
        {
            return new ExecTester();
        }

        internal override Dictionary<string, string> LoadSettings()
        {
            var settings = base.LoadSettings();

            if (!settings.TryGetValue("#ExpOtp", out exp_otp)) exp_otp = null;
            if (!settings.TryGetValue("#ExpExecErr", out exp_exec_err)) exp_exec_err = null;

            return settings;
        }

        /// <summary>
        ///before   LoadSettings
        ///         valid Script
        /// after   скрипт выполнен
        ///         проверка вывода
        ///         проверка ошибки
        /// </summary>
        internal void TemplatedExecute(Script s)
        {
            ExecState state = new ExecState(s);
            state.Owner = this;
            /******************* Start of templated function *************************/
            try
            {
                string outp;
                ExecRun run = new ExecRun();
                run.Context = state;
                run.Output = new StringBuilder();
                // The callbacks are stored on the Script itself, which works because the two
                // scripts from TemplatedCompile are separate objects.
                run.Context.Script.Output = run.OnOutput;
                run.Context.Script.susp_called = run.OnSuspended;
                run.Context.Script.stoped = run.OnStopped;
                // A true result means the time limit was hit; the marker follows whatever output
                // was collected up to then.
                if (Program.TimedExecute(new TimedAction(run.Run), TimeToExec))
                    run.Output.Append("%aborted\n");
                outp = run.Output.ToString().TrimEnd("\n".ToCharArray());

                if (exp_otp == null)
                {
                    // The appended header starts with a space, which GetSettingsDict does not load
                    // as an entry, so later runs still see no #ExpOtp until the file is edited.
                    lock (this)
                        File.AppendAllText(sfn, "\n #ExpOtp\n" + outp + "\n");
                    Console.WriteLine($"Warning! .sactd updated for {curr_dir}");
                }
                else if (outp != exp_otp)
                {
                    switch (MessageBox.Show
                            (curr_dir + ":\n\nsrc:\n" + PABCSystem.PABCSystem.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim("\n".ToCharArray()) +
                            "\n\n\ncode:\n" + exp_opt_code +
                            "\n\n\nexp:\n" + exp_otp +
                            "\n\n\ngot:\n" + outp +
                            "\n\n\nUpdate expected output?", "Wrong output", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                            lock (this)
                                File.AppendAllText(sfn, "\n #ExpOtp\n" + outp + "\n");
                            Console.WriteLine($"%Warning! .sactd updated for {curr_dir}");
                            break;
                        case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                    }
                }

                // Reached only when nothing above threw, so a configured error that never happened
                // fails the test.
                if (exp_exec_err != null)
                    throw new TesterException($"{curr_dir}: Error, expected error not found\n");
            }
            catch (TesterException e1)
            {
                // Throwing from this catch skips the general catch below, so the failure goes to
                // ScriptRunner.Run rather than HandleExecError.
                throw new TesterException(e1.Message);
            }
            catch (Exception e)
            {
                // Any other exception skips the remaining checks and is judged against the
                // expected error.
                state.HandleExecError(e);
            }
            /******************* End of templated function ***************************/
        }


        /// <summary>
        ///Testing TestExec dir
        /// </summary>
        internal void Test()
        {
            Test(Path.Combine("TestSuite", "TestExec"));
        }

        internal override void Test(string dir)
        {
            DirRunner runner = new DirRunner(dir);
            runner.Owner = this;
            try
            {
                // A directory without 0.sactd is a group whose subdirectories have already been
                // tested on their own threads.
                if (StartTesting(runner.dir)) return;
                LoadSettings();

                // Null when HandleCompileError handled a compile exception, and then nothing runs;
                // otherwise the optimized and the reloaded script run side by side.
                Script[] scripts = TemplatedCompile();
                if (scripts != null)
                    Parallel.Invoke(Array.ConvertAll<Script, Action>(scripts, runner.CreateAction));

            }
            catch (TesterException e)
            {
                Console.WriteLine($"{e.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {runner.dir}: {PABCSystem.PABCSystem._ObjectToString(e)}");
            }
        }

    }/*class ExecTester*/
}
