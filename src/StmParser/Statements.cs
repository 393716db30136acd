using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading;
using ExprParser;


namespace StmParser
{
    #region Jump&Call statements

    //  Comments:
    //  Oper means operator stm

    #region OperGetKeyTrigger

    public sealed class OperGetKeyTrigger : OperStmBase
    {
        /// <summary>
        /// Key code expression; at run time its value must lie in 1..254 or InvalidKeyCodeException
        /// is thrown.
        /// </summary>
        public InputNValue KeyCode;
        /// <summary>
        /// Name of the script variable that receives 1.0 when the key's toggle bit is set and 0.0
        /// otherwise.
        /// </summary>
        public string vname;

        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern byte GetKeyState(byte nVirtKey);

        /// <summary>
        /// Normalizes a null vname to an empty string so comparison and Save never see null.
        /// </summary>
        public void InitKeyTrigger()
        {
            if (string.IsNullOrEmpty(vname))
                vname = "";
        }

        protected internal OperGetKeyTrigger()
        {
            InitKeyTrigger();
        }

        /// <summary>
        /// Expects at least three tokens: the statement word, the key code expression and the
        /// target variable name.
        /// </summary>
        public OperGetKeyTrigger(StmBlock bl, string[] par)
        {
            InitKeyTrigger();
            if (par.Length < 3)
                throw new InsufficientStmParamCount(this.OwnerScript, 3, par);
            KeyCode = new DInputNValue(par[1]);
            this.vname = par[2];
        }

        public OperGetKeyTrigger(InputNValue keyCode_, string vname, StmBlock bl)
        {
            InitKeyTrigger();
            this.KeyCode = keyCode_;
            this.vname = vname;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        /// <summary>
        /// Equal only to another GetKeyTrigger with the same key expression and the same target
        /// variable.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperGetKeyTrigger;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode) && vname == oper.vname;
        }

        /// <summary>
        /// The target variable is written here, so the owner script must allow it to be overridden
        /// in this block's file.
        /// </summary>
        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(vname, this.Block.fname);
        }

        /// <summary>
        /// Reads the live keyboard state. Only the low bit of GetKeyState is tested, so the result
        /// is the toggle state, not whether the key is held.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            int val = NumToInt(null, KeyCode.res);
            if ((val < 1) || (val > 254))
            {
                throw new InvalidKeyCodeException(this.OwnerScript, val);
            }
            // The cast to byte is safe only because the range check above keeps val within 1..254.
            bool toggled = (GetKeyState((byte)val) & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }
        /// <summary>
        /// Used when the script runs with SupprIO, reading the key from its ks table instead of the
        /// real keyboard; the same 1..254 check guards the index.
        /// </summary>
        internal void CalcSuppr(ExecutingContext ec)
        {
            int val = NumToInt(null, KeyCode.res);
            if ((val < 1) || (val > 254))
            {
                throw new InvalidKeyCodeException(this.OwnerScript, val);
            }
            bool toggled = (ec.OwnerScript.SupprIO.ks[val] & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        /// <summary>
        /// Shared by Optimize, FinalOptimize and ReplaceVar. A constant key code becomes
        /// OperConstGetKeyTrigger, an unchanged expression keeps this instance, and anything else
        /// builds a new statement.
        /// </summary>
        public StmBase Simplify(InputNValue nKeyCode, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            // A constant key is checked now, so a bad key code fails during optimization instead
            // of at run time.
            if (nKeyCode is SInputNValue)
            {
                var key = NumToInt(null, nKeyCode.res);
                if ((key < 1) || (key > 254))
                {
                    throw new InvalidKeyCodeException(this.OwnerScript, key);
                }
                res = new OperConstGetKeyTrigger((byte)key, vname, Block);
            }
            else if (KeyCode == nKeyCode)
                res = this;
            else
                res = new OperGetKeyTrigger(nKeyCode, vname, Block);
            // The variable is now known to be defined but no longer single-definition, since its
            // value changes at run time. ReplaceVar passes null sets and skips this step.
            if (nvn != null)
            {
                nvn.Add(vname);
                svn.Remove(vname);
                if (ovn != null)
                    ovn.Remove(vname);
            }
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn), null, null, null);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs();
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        /// <summary>
        /// The header bytes 3,3 identify this statement type to the loader, so they must match what
        /// the loader dispatches on.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)3);
            KeyCode.Save(bw);
            bw.Write(vname);
        }

        /// <summary>
        /// The header bytes have already been read by the caller. Block and OwnerScript are left
        /// unset here.
        /// </summary>
        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperGetKeyTrigger();
            res.KeyCode = InputNValue.Load(br);
            res.vname = br.ReadString();
            return res;
        }

        /// <summary>
        /// The key expression step must run before Calc, because Calc reads KeyCode.res.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        /// <summary>
        /// AddVarTypesComments appends notes on the types of variables used in the key expression.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("GetKeyTrigger ");
            sb.Append(KeyCode.ToString());
            sb.Append(" ");
            sb.Append(vname);
            AddVarTypesComments(sb, KeyCode.GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperGetMousePos

    public sealed partial class OperGetMousePos : OperStmBase
    {
        /// <summary>
        /// Names of the variables that receive the cursor coordinates.
        /// </summary>
        public string x;
        public string y;

        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern unsafe void GetCursorPos(MiscData.Point* p);

        public void InitMousePos()
        {
            if (string.IsNullOrEmpty(x))
                x = "";
            if (string.IsNullOrEmpty(y))
                y = "";
        }

        protected internal OperGetMousePos()
        {
            InitMousePos();
        }

        /// <summary>
        /// Expects at least three tokens: the statement word and the x and y variable names.
        /// </summary>
        public OperGetMousePos(StmBlock bl, string[] par)
        {
            InitMousePos();
            if (par.Length < 3)
                throw new InsufficientStmParamCount(this.OwnerScript, 3, par);
            this.x = par[1];
            this.y = par[2];
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperGetMousePos;
            if (oper == null) return false;
            return x == oper.x && y == oper.y;
        }

        /// <summary>
        /// Both target variables are written here, so each must be overridable in this block's
        /// file.
        /// </summary>
        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(x, this.Block.fname);
            this.OwnerScript.CheckCanOverride(y, this.Block.fname);
        }

        /// <summary>
        /// Takes the coordinates from the SupprIO mX and mY fields instead of the real cursor.
        /// </summary>
        internal unsafe void CalcSuppr(ExecutingContext ec)
        {
            ec.SetVar(this.x, ec.OwnerScript.SupprIO.mX);
            ec.SetVar(this.y, ec.OwnerScript.SupprIO.mY);
        }

        /// <summary>
        /// Never replaces the statement. It only records x and y as defined and drops them from the
        /// single-definition and override sets. Unlike OperGetKeyTrigger, nvn must not be null
        /// here.
        /// </summary>
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Add(x);
            svn.Remove(x);
            if (ovn != null)
                ovn.Remove(x);
            nvn.Add(y);
            svn.Remove(y);
            if (ovn != null)
                ovn.Remove(y);
            return this;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }

        public override bool DoesRewriteVar(string vn)
        {
            return x == vn || y == vn;
        }

        /// <summary>
        /// The header bytes 3,4 identify this statement type to the loader.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)4);
            bw.Write(x);
            bw.Write(y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperGetMousePos();
            res.x = br.ReadString();
            res.y = br.ReadString();
            return res;
        }

        /// <summary>
        /// When SupprIO is absent, the Calc defined elsewhere in this partial class is used.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("GetMousePos {0} {1} [Const]", x, y);
        }
    }

    #endregion

    #region OperSusp

    /// <summary>
    /// Pauses script execution at this point.
    /// </summary>
    public sealed class OperSusp : OperStmBase
    {
        public OperSusp()
        {
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is OperSusp;
        }

        /// <summary>
        /// Calls the script's susp_called callback if one is set; otherwise suspends the current
        /// thread.
        /// </summary>
        internal static void Calc(ExecutingContext ec)
        {
            if (ec.OwnerScript.susp_called == null)
                Thread.CurrentThread.Suspend();
            else
                ec.OwnerScript.susp_called();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)1);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return "Susp [Const]";
        }
    }

    #endregion

    #region OperReturn

    /// <summary>
    /// Returns from the current block. It produces no run-time step, so execution just falls
    /// through to whatever the context resumes next.
    /// </summary>
    public sealed class OperReturn : OperStmBase, IContextJumpOper
    {
        public OperReturn()
        { }
        public OperReturn(StmBlock bl)
        {
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is OperReturn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)2);
        }

        /// <summary>
        /// Optimizing a return clears the block's next link and removes the statement itself, so
        /// the block ends at this point.
        /// </summary>
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            this.Block.next = null;
            return null;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
            };
        }

        public override string ToString()
        {
            return "Return [Const]";
        }
    }

    #endregion

    #region OperHalt

    /// <summary>
    /// Stops the script.
    /// </summary>
    public sealed class OperHalt : OperStmBase, IContextJumpOper
    {
        public OperHalt()
        { }

        public override bool IsSame(StmBase stm)
        {
            return stm is OperHalt;
        }

        /// <summary>
        /// Calls the PABCSystem halt routine.
        /// </summary>
        internal static void Calc(ExecutingContext ec)
        {
            PABCSystem.PABCSystem.Halt();
        }

        /// <summary>
        /// With SupprIO set, no halt is performed; the "%halted" message is only reported through
        /// Output, and only when Output is set.
        /// </summary>
        internal static void CalcSuppr(ExecutingContext ec)
        {
            if (ec.OwnerScript.Output != null)
            {
                ec.OwnerScript.Output("%halted");
            }
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)3);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return "Halt [Const]";
        }
    }

    #endregion

    #region OperConstJump

    /// <summary>
    /// Jump to a block fixed at build time. CalledBlock may be null, which Optimize turns into a
    /// return.
    /// </summary>
    public sealed class OperConstJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) };
        }

        public OperConstJump(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        /// <summary>
        /// Targets are compared by reference, not by content.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstJump;
            if (oper == null) return false;
            return CalledBlock == oper.CalledBlock;
        }

        /// <summary>
        /// Only sets the next block; the return stack is left untouched, unlike calls.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.next = CalledBlock;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return CalledBlock != null ? (StmBase)this: new OperReturn(this.Block);
        }

        protected internal OperConstJump()
        { }

        /// <summary>
        /// The header bytes 5,129 (0x81) tell it from OperWrapedJump, which writes 5,130 (0x82).
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)129);
            CalledBlock.SaveId(bw);
        }

        /// <summary>
        /// A stored id of -1 leaves CalledBlock null. Any other id outside 0..bls.Length-1 throws
        /// InvalidStmBlIdException.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var res = new OperConstJump();
            int blid = br.ReadInt32();
            //  null stmb
            if (blid == -1)
            {
            }
            else if (blid >= 0 && blid < bls.Length)
            {
                res.CalledBlock = bls[blid];
            }
            else
            {
                throw new InvalidStmBlIdException(blid, bls.Length);
            }
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Jump {0} [Const]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
        }
    }

    #endregion

    #region OperWrapedJump

    /// <summary>
    /// A jump to a fixed block that may be unwrapped into OperConstJump once
    /// CheckCanUnwrapJumpCall_If allows it.
    /// </summary>
    public sealed class OperWrapedJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) };
        }

        public OperWrapedJump(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperWrapedJump;
            if (oper == null) return false;
            return CalledBlock == oper.CalledBlock;
        }

        internal void Calc(ExecutingContext ec)
        {
            ec.next = CalledBlock;
        }

        /// <summary>
        /// A null target becomes a return. Otherwise the jump is unwrapped to a constant jump only
        /// when CheckCanUnwrapJumpCall_If approves the target against the previous blocks. prev_bls
        /// must not be null here.
        /// </summary>
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return CalledBlock != null ? (StmBase.CheckCanUnwrapJumpCall_If(prev_bls.ToList(), new StaticStmBlockRef(CalledBlock)) ? (StmBase)new OperConstJump(CalledBlock, this.Block): (StmBase)this): new OperReturn(this.Block);
        }

        protected internal OperWrapedJump()
        { }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)130);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var res = new OperWrapedJump();
            int blid = br.ReadInt32();
            //  null stmb
            if (blid == -1)
            {
            }
            else if (blid >= 0 && blid < bls.Length)
            {
                res.CalledBlock = bls[blid];
            }
            else
            {
                throw new InvalidStmBlIdException(blid, bls.Length);
            }
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Jump {0} [Wrapped]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
        }
    }

    #endregion

    #region OperConstCall

    /// <summary>
    /// Call to a fixed block: saves the current continuation and then transfers control.
    /// </summary>
    public sealed class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) };
        }

        public OperConstCall(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstCall;
            if (oper == null) return false;
            return CalledBlock == oper.CalledBlock;
        }

        /// <summary>
        /// Pushes ec.next before overwriting it, so the return address is the statement's natural
        /// successor; swapping these two lines would lose that address.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.Push(ec.next);
            ec.next = CalledBlock;
        }

        /// <summary>
        /// A call to a null block is dropped entirely rather than turned into a return, unlike the
        /// jumps.
        /// </summary>
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return CalledBlock != null ? (StmBase)this : null;
        }

        protected internal OperConstCall()
        { }

        /// <summary>
        /// The header bytes 5,131 (0x83) tell it from OperWrapedCall, which writes 5,132 (0x84).
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)131);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var res = new OperConstCall();
            int blid = br.ReadInt32();
            //  null stmb
            if (blid == -1)
            {
            }
            else if (blid >= 0 && blid < bls.Length)
            {
                res.CalledBlock = bls[blid];
            }
            else
            {
                throw new InvalidStmBlIdException(blid, bls.Length);
            }
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Call {0} [Const]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
        }
    }

    #endregion

    #region OperWrapedCall

    /// <summary>
    /// A call to a fixed block that may be unwrapped into OperConstCall once
    /// CheckCanUnwrapJumpCall_If allows it.
    /// </summary>
    public sealed class OperWrapedCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) };
        }

        public OperWrapedCall(StmBlock CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperWrapedCall;
            if (oper == null) return false;
            return CalledBlock == oper.CalledBlock;
        }

        internal void Calc(ExecutingContext ec)
        {
            ec.Push(ec.next);
            ec.next = CalledBlock;
        }

        /// <summary>
        /// A null target removes the statement. Otherwise the call is unwrapped to a constant call
        /// only when CheckCanUnwrapJumpCall_If approves it.
        /// </summary>
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return CalledBlock != null ? (StmBase.CheckCanUnwrapJumpCall_If(prev_bls.ToList(), new StaticStmBlockRef(CalledBlock)) ? (StmBase)new OperConstCall(CalledBlock, this.Block): (StmBase)this): null;
        }

        protected internal OperWrapedCall()
        { }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)132);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var res = new OperWrapedCall();
            int blid = br.ReadInt32();
            //  null stmb
            if (blid == -1)
            {
            }
            else if (blid >= 0 && blid < bls.Length)
            {
                res.CalledBlock = bls[blid];
            }
            else
            {
                throw new InvalidStmBlIdException(blid, bls.Length);
            }
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Call {0} [Wrapped]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
        }
    }

    #endregion

    #region OperJump

    /// <summary>
    /// Jump whose target is a block reference, possibly computed from a string expression at run
    /// time.
    /// </summary>
    public sealed class OperJump : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { CalledBlock };
        }

        protected internal OperJump() { }

        /// <summary>
        /// Expects at least two tokens. The target name expression is resolved relative to this
        /// block's file name.
        /// </summary>
        public OperJump(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }

        public OperJump(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperJump;
            if (oper == null) return false;
            return CalledBlock.IsSame(oper.CalledBlock);
        }

        /// <summary>
        /// The target is resolved against the owner script on every execution.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.next = this.CalledBlock.GetBlock(ec.OwnerScript);
        }

        /// <summary>
        /// When the reference has become static, this collapses to OperConstJump and runs its
        /// Optimize with null arguments, which is allowed because that Optimize ignores them; a
        /// null target thus yields OperReturn.
        /// </summary>
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            StmBase res;
            if (nCalledBlock is StaticStmBlockRef ssb)
            {
                res = new OperConstJump(ssb.bl, Block)
                    .Optimize(null, null, null);
            }
            else if (CalledBlock == nCalledBlock)
                res = this;
            else
                res = new OperJump(nCalledBlock, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(OwnerScript, nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(OwnerScript, nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(CalledBlock.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)StmType.Jump);
            CalledBlock.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var res = new OperJump();
            res.CalledBlock = StmBlockRef.Load(br, bls);
            return res;
        }

        /// <summary>
        /// The reference's own computation step must run before Calc resolves the block.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                CalledBlock.GetCalc(),
                Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Jump ");
            sb.Append(CalledBlock.ToString());
            AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion
    #endregion

    #region Key&Mouse statements

    #region OperKey

    /// <summary>
    /// Sets a key down when Down is not 0 and up otherwise; constant inputs make it OperConstKeyDown
    /// or OperConstKeyUp.
    /// </summary>
    public sealed class OperKey : OperStmBase
    {
        public InputNValue KeyCode;
        public InputNValue Down;

        protected internal OperKey()
        { }

        public OperKey(StmBlock bl, string[] par)
        {
            if (par.Length < 3)
                throw new InsufficientStmParamCount(bl.OwnerScript, 3, par);
            KeyCode = new DInputNValue(par[1]);
            Down = new DInputNValue(par[2]);
        }

        public OperKey(InputNValue keyCode_, InputNValue down_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Down = down_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperKey;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode) && Down.IsSame(oper.Down);
        }

        internal void Calc(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            if (Down.res != 0)
                OperConstKeyDown.keybd_event(key, 0, 0, 0);
            else
                OperConstKeyDown.keybd_event(key, 0, 2, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            if (Down.res != 0)
                ec.OwnerScript.SupprIO.Down(key);
            else
                ec.OwnerScript.SupprIO.Up(key);
        }

        public StmBase Simplify(InputNValue nKeyCode, InputNValue nDown)
        {
            StmBase res;
            if (nKeyCode is SInputNValue && nDown is SInputNValue)
                res = nDown.res != 0 ? (StmBase)new OperConstKeyDown(NumToKeyCode(this.OwnerScript, nKeyCode.res), Block) : new OperConstKeyUp(NumToKeyCode(this.OwnerScript, nKeyCode.res), Block);
            else if (KeyCode == nKeyCode && Down == nDown)
                res = this;
            else
                res = new OperKey(nKeyCode, nDown, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), Down.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), Down.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn), Down.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs().Concat(Down.GetAllExprs());
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)1);
            KeyCode.Save(bw);
            Down.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperKey();
            res.KeyCode = InputNValue.Load(br);
            res.Down = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                Down.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Key ");
            sb.Append(KeyCode.ToString());
            sb.Append(" ");
            sb.Append(Down.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperKeyDown

    /// <summary>
    /// Sets a key down; a constant key code makes it OperConstKeyDown.
    /// </summary>
    public sealed class OperKeyDown : OperStmBase
    {
        public InputNValue KeyCode;

        protected internal OperKeyDown()
        { }

        public OperKeyDown(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            KeyCode = new DInputNValue(par[1]);
        }

        public OperKeyDown(InputNValue keyCode_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperKeyDown;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode);
        }

        internal void Calc(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            OperConstKeyDown.keybd_event(key, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            ec.OwnerScript.SupprIO.Down(key);
        }

        public StmBase Simplify(InputNValue nKeyCode)
        {
            StmBase res;
            if (nKeyCode is SInputNValue)
                res = new OperConstKeyDown(NumToKeyCode(this.OwnerScript, nKeyCode.res), Block);
            else if (KeyCode == nKeyCode)
                res = this;
            else
                res = new OperKeyDown(nKeyCode, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)2);
            KeyCode.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperKeyDown();
            res.KeyCode = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("KeyD ");
            sb.Append(KeyCode.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperKeyUp

    /// <summary>
    /// Releases a key; a constant key code makes it OperConstKeyUp.
    /// </summary>
    public sealed class OperKeyUp : OperStmBase
    {
        public InputNValue KeyCode;

        protected internal OperKeyUp()
        { }

        public OperKeyUp(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            KeyCode = new DInputNValue(par[1]);
        }

        public OperKeyUp(InputNValue keyCode_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperKeyUp;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode);
        }

        internal void Calc(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            OperConstKeyDown.keybd_event(key, 0, 2, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            ec.OwnerScript.SupprIO.Up(key);
        }

        public StmBase Simplify(InputNValue nKeyCode)
        {
            StmBase res;
            if (nKeyCode is SInputNValue)
                res = new OperConstKeyUp(NumToKeyCode(this.OwnerScript, nKeyCode.res), Block);
            else if (KeyCode == nKeyCode)
                res = this;
            else
                res = new OperKeyUp(nKeyCode, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)3);
            KeyCode.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperKeyUp();
            res.KeyCode = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("KeyU ");
            sb.Append(KeyCode.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperKeyPress

    /// <summary>
    /// Presses and releases a key; a constant key code makes it OperConstKeyPress.
    /// </summary>
    public sealed class OperKeyPress : OperStmBase
    {
        public InputNValue KeyCode;

        protected internal OperKeyPress()
        { }

        public OperKeyPress(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            KeyCode = new DInputNValue(par[1]);
        }

        public OperKeyPress(InputNValue keyCode_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperKeyPress;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode);
        }

        internal void Calc(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            OperConstKeyDown.keybd_event(key, 0, 0, 0);
            OperConstKeyDown.keybd_event(key, 0, 2, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            ec.OwnerScript.SupprIO.Down(key);
            ec.OwnerScript.SupprIO.Up(key);
        }

        public StmBase Simplify(InputNValue nKeyCode)
        {
            StmBase res;
            if (nKeyCode is SInputNValue)
                res = new OperConstKeyPress(NumToKeyCode(this.OwnerScript, nKeyCode.res), Block);
            else if (KeyCode == nKeyCode)
                res = this;
            else
                res = new OperKeyPress(nKeyCode, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)4);
            KeyCode.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperKeyPress();
            res.KeyCode = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("KeyP ");
            sb.Append(KeyCode.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstKeyUp

    /// <summary>
    /// Releases a fixed key. Suppressed, it clears the pressed bit (bit 7) and keeps the toggle bit.
    /// </summary>
    public sealed class OperConstKeyUp : OperStmBase
    {
        public byte KeyCode;

        protected internal OperConstKeyUp()
        { }

        public OperConstKeyUp(byte keyCode_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstKeyUp;
            if (oper == null) return false;
            return KeyCode == oper.KeyCode;
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstKeyDown.keybd_event(KeyCode, 0, 2, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.Up(KeyCode);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)0x83);
            bw.Write(KeyCode);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstKeyUp();
            res.KeyCode = br.ReadByte();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("KeyU {0} [Const]", KeyCode);
        }
    }

    #endregion

    #region OperConstKeyPress

    /// <summary>
    /// Presses and releases a fixed key: a key-down then a key-up, as OperConstKeyDown and
    /// OperConstKeyUp do.
    /// </summary>
    public sealed class OperConstKeyPress : OperStmBase
    {
        public byte KeyCode;

        protected internal OperConstKeyPress()
        { }

        public OperConstKeyPress(byte keyCode_, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstKeyPress;
            if (oper == null) return false;
            return KeyCode == oper.KeyCode;
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstKeyDown.keybd_event(KeyCode, 0, 0, 0);
            OperConstKeyDown.keybd_event(KeyCode, 0, 2, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.Down(KeyCode);
            ec.OwnerScript.SupprIO.Up(KeyCode);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)1);
            bw.Write((byte)0x84);
            bw.Write(KeyCode);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstKeyPress();
            res.KeyCode = br.ReadByte();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("KeyP {0} [Const]", KeyCode);
        }
    }

    #endregion

    #region OperMouse

    /// <summary>
    /// Sets a mouse button down when Down is not 0 and up otherwise; constant inputs make it
    /// OperConstMouseDown or OperConstMouseUp.
    /// </summary>
    public sealed class OperMouse : OperStmBase
    {
        public InputNValue Button;
        public InputNValue Down;

        protected internal OperMouse()
        { }

        public OperMouse(StmBlock bl, string[] par)
        {
            if (par.Length < 3)
                throw new InsufficientStmParamCount(bl.OwnerScript, 3, par);
            Button = new DInputNValue(par[1]);
            Down = new DInputNValue(par[2]);
        }

        public OperMouse(InputNValue button_, InputNValue down_, StmBlock bl)
        {
            this.Button = button_;
            this.Down = down_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperMouse;
            if (oper == null) return false;
            return Button.IsSame(oper.Button) && Down.IsSame(oper.Down);
        }

        internal void Calc(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            if (Down.res != 0)
                OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button), 0, 0, 0, 0);
            else
                OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button) << 1, 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            if (Down.res != 0)
                ec.OwnerScript.SupprIO.Down(button);
            else
                ec.OwnerScript.SupprIO.Up(button);
        }

        public StmBase Simplify(InputNValue nButton, InputNValue nDown)
        {
            StmBase res;
            if (nButton is SInputNValue && nDown is SInputNValue)
                res = nDown.res != 0 ? (StmBase)new OperConstMouseDown(NumToMouseButton(this.OwnerScript, nButton.res), Block) : new OperConstMouseUp(NumToMouseButton(this.OwnerScript, nButton.res), Block);
            else if (Button == nButton && Down == nDown)
                res = this;
            else
                res = new OperMouse(nButton, nDown, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Button.Optimize(nvn, svn), Down.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Button.FinalOptimize(nvn, svn, ovn), Down.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Button.ReplaceVar(vname, oe, envn, esvn, eovn), Down.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Button.GetAllExprs().Concat(Down.GetAllExprs());
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)1);
            Button.Save(bw);
            Down.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperMouse();
            res.Button = InputNValue.Load(br);
            res.Down = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Button.GetCalc(),
                Down.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Mouse ");
            sb.Append(Button.ToString());
            sb.Append(" ");
            sb.Append(Down.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperMouseDown

    /// <summary>
    /// Sets a mouse button down; a constant button makes it OperConstMouseDown.
    /// </summary>
    public sealed class OperMouseDown : OperStmBase
    {
        public InputNValue Button;

        protected internal OperMouseDown()
        { }

        public OperMouseDown(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            Button = new DInputNValue(par[1]);
        }

        public OperMouseDown(InputNValue button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperMouseDown;
            if (oper == null) return false;
            return Button.IsSame(oper.Button);
        }

        internal void Calc(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button), 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            ec.OwnerScript.SupprIO.Down(button);
        }

        public StmBase Simplify(InputNValue nButton)
        {
            StmBase res;
            if (nButton is SInputNValue)
                res = new OperConstMouseDown(NumToMouseButton(this.OwnerScript, nButton.res), Block);
            else if (Button == nButton)
                res = this;
            else
                res = new OperMouseDown(nButton, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Button.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Button.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Button.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Button.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)2);
            Button.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperMouseDown();
            res.Button = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Button.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("MouseD ");
            sb.Append(Button.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperMouseUp

    /// <summary>
    /// Releases a mouse button; a constant button makes it OperConstMouseUp.
    /// </summary>
    public sealed class OperMouseUp : OperStmBase
    {
        public InputNValue Button;

        protected internal OperMouseUp()
        { }

        public OperMouseUp(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            Button = new DInputNValue(par[1]);
        }

        public OperMouseUp(InputNValue button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperMouseUp;
            if (oper == null) return false;
            return Button.IsSame(oper.Button);
        }

        internal void Calc(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button) << 1, 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            ec.OwnerScript.SupprIO.Up(button);
        }

        public StmBase Simplify(InputNValue nButton)
        {
            StmBase res;
            if (nButton is SInputNValue)
                res = new OperConstMouseUp(NumToMouseButton(this.OwnerScript, nButton.res), Block);
            else if (Button == nButton)
                res = this;
            else
                res = new OperMouseUp(nButton, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Button.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Button.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Button.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Button.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)3);
            Button.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperMouseUp();
            res.Button = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Button.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("MouseU ");
            sb.Append(Button.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperMousePress

    /// <summary>
    /// Clicks a mouse button; a constant button makes it OperConstMousePress.
    /// </summary>
    public sealed class OperMousePress : OperStmBase
    {
        public InputNValue Button;

        protected internal OperMousePress()
        { }

        public OperMousePress(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            Button = new DInputNValue(par[1]);
        }

        public OperMousePress(InputNValue button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperMousePress;
            if (oper == null) return false;
            return Button.IsSame(oper.Button);
        }

        internal void Calc(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button), 0, 0, 0, 0);
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(button) << 1, 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var button = NumToMouseButton(this.OwnerScript, Button.res);
            ec.OwnerScript.SupprIO.Down(button);
            ec.OwnerScript.SupprIO.Up(button);
        }

        public StmBase Simplify(InputNValue nButton)
        {
            StmBase res;
            if (nButton is SInputNValue)
                res = new OperConstMousePress(NumToMouseButton(this.OwnerScript, nButton.res), Block);
            else if (Button == nButton)
                res = this;
            else
                res = new OperMousePress(nButton, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Button.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Button.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Button.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Button.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)4);
            Button.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperMousePress();
            res.Button = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Button.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("MouseP ");
            sb.Append(Button.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstMouseDown

    /// <summary>
    /// Sets a fixed mouse button down (1 left, 2 right, 4 middle). Suppressed, the button is kept in
    /// the key table at its virtual-key code, as OperConstKeyDown does.
    /// </summary>
    public sealed class OperConstMouseDown : OperStmBase
    {
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "mouse_event", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, uint dwExtraInfo);

        /// <summary>
        /// MOUSEEVENTF_LEFTDOWN, RIGHTDOWN or MIDDLEDOWN for buttons 1, 2 and 4; the matching UP flag
        /// is the next bit.
        /// </summary>
        internal static uint DownFlag(byte button)
        {
            return button == 1 ? 0x02u : button == 2 ? 0x08u : 0x20u;
        }

        public byte Button;

        protected internal OperConstMouseDown()
        { }

        public OperConstMouseDown(byte button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstMouseDown;
            if (oper == null) return false;
            return Button == oper.Button;
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(Button), 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.Down(Button);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)0x82);
            bw.Write(Button);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstMouseDown();
            res.Button = br.ReadByte();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("MouseD {0} [Const]", Button);
        }
    }

    #endregion

    #region OperConstMouseUp

    /// <summary>
    /// Releases a fixed mouse button.
    /// </summary>
    public sealed class OperConstMouseUp : OperStmBase
    {
        public byte Button;

        protected internal OperConstMouseUp()
        { }

        public OperConstMouseUp(byte button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstMouseUp;
            if (oper == null) return false;
            return Button == oper.Button;
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(Button) << 1, 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.Up(Button);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)0x83);
            bw.Write(Button);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstMouseUp();
            res.Button = br.ReadByte();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("MouseU {0} [Const]", Button);
        }
    }

    #endregion

    #region OperConstMousePress

    /// <summary>
    /// Clicks a fixed mouse button: down then up.
    /// </summary>
    public sealed class OperConstMousePress : OperStmBase
    {
        public byte Button;

        protected internal OperConstMousePress()
        { }

        public OperConstMousePress(byte button_, StmBlock bl)
        {
            this.Button = button_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstMousePress;
            if (oper == null) return false;
            return Button == oper.Button;
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(Button), 0, 0, 0, 0);
            OperConstMouseDown.mouse_event(OperConstMouseDown.DownFlag(Button) << 1, 0, 0, 0, 0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.Down(Button);
            ec.OwnerScript.SupprIO.Up(Button);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)2);
            bw.Write((byte)0x84);
            bw.Write(Button);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstMousePress();
            res.Button = br.ReadByte();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("MouseP {0} [Const]", Button);
        }
    }

    #endregion

    #region OperMousePos

    /// <summary>
    /// Moves the cursor; constant coordinates make it OperConstMousePos.
    /// </summary>
    public sealed class OperMousePos : OperStmBase
    {
        public InputNValue X;
        public InputNValue Y;

        protected internal OperMousePos()
        { }

        public OperMousePos(StmBlock bl, string[] par)
        {
            if (par.Length < 3)
                throw new InsufficientStmParamCount(bl.OwnerScript, 3, par);
            X = new DInputNValue(par[1]);
            Y = new DInputNValue(par[2]);
        }

        public OperMousePos(InputNValue x_, InputNValue y_, StmBlock bl)
        {
            this.X = x_;
            this.Y = y_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperMousePos;
            if (oper == null) return false;
            return X.IsSame(oper.X) && Y.IsSame(oper.Y);
        }

        internal void Calc(ExecutingContext ec)
        {
            OperConstMousePos.SetCursorPos(NumToInt(null, X.res), NumToInt(null, Y.res));
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.mX = NumToInt(null, X.res);
            ec.OwnerScript.SupprIO.mY = NumToInt(null, Y.res);
        }

        public StmBase Simplify(InputNValue nX, InputNValue nY)
        {
            StmBase res;
            if (nX is SInputNValue && nY is SInputNValue)
                res = new OperConstMousePos(NumToInt(null, nX.res), NumToInt(null, nY.res), Block);
            else if (X == nX && Y == nY)
                res = this;
            else
                res = new OperMousePos(nX, nY, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(X.Optimize(nvn, svn), Y.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(X.FinalOptimize(nvn, svn, ovn), Y.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(X.ReplaceVar(vname, oe, envn, esvn, eovn), Y.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return X.GetAllExprs().Concat(Y.GetAllExprs());
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)1);
            X.Save(bw);
            Y.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperMousePos();
            res.X = InputNValue.Load(br);
            res.Y = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                X.GetCalc(),
                Y.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("MousePos ");
            sb.Append(X.ToString());
            sb.Append(" ");
            sb.Append(Y.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstMousePos

    /// <summary>
    /// Moves the cursor to fixed coordinates. Suppressed, they are kept in mX and mY.
    /// </summary>
    public sealed class OperConstMousePos : OperStmBase
    {
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool SetCursorPos(int X, int Y);

        public int X;
        public int Y;

        protected internal OperConstMousePos()
        { }

        public OperConstMousePos(int x_, int y_, StmBlock bl)
        {
            this.X = x_;
            this.Y = y_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstMousePos;
            if (oper == null) return false;
            return X == oper.X && Y == oper.Y;
        }

        internal void Calc(ExecutingContext ec)
        {
            SetCursorPos(X, Y);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.OwnerScript.SupprIO.mX = X;
            ec.OwnerScript.SupprIO.mY = Y;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)0x81);
            bw.Write(X);
            bw.Write(Y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstMousePos();
            res.X = br.ReadInt32();
            res.Y = br.ReadInt32();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("MousePos {0} {1} [Const]", X, Y);
        }
    }

    #endregion

    #region OperGetKey

    /// <summary>
    /// Writes 1 to vname when the key is held down (its pressed bit is set) and 0 otherwise; a
    /// constant key code makes it OperConstGetKey.
    /// </summary>
    public sealed class OperGetKey : OperStmBase
    {
        public InputNValue KeyCode;
        public string vname;

        protected internal OperGetKey()
        {
            if (string.IsNullOrEmpty(vname))
                vname = "";
        }

        public OperGetKey(StmBlock bl, string[] par)
        {
            if (par.Length < 3)
                throw new InsufficientStmParamCount(bl.OwnerScript, 3, par);
            KeyCode = new DInputNValue(par[1]);
            this.vname = par[2];
        }

        public OperGetKey(InputNValue keyCode_, string vname, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.vname = vname;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperGetKey;
            if (oper == null) return false;
            return KeyCode.IsSame(oper.KeyCode) && vname == oper.vname;
        }

        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(vname, this.Block.fname);
        }

        internal void Calc(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            bool pressed = (OperConstGetKey.GetKeyState(key) & 0x8000) != 0;
            ec.SetVar(vname, pressed ? 1.0 : 0.0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = NumToKeyCode(this.OwnerScript, KeyCode.res);
            bool pressed = (ec.OwnerScript.SupprIO.ks[key] & 0x80) != 0;
            ec.SetVar(vname, pressed ? 1.0 : 0.0);
        }

        public StmBase Simplify(InputNValue nKeyCode, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            if (nKeyCode is SInputNValue)
                res = new OperConstGetKey(NumToKeyCode(this.OwnerScript, nKeyCode.res), vname, Block);
            else if (KeyCode == nKeyCode)
                res = this;
            else
                res = new OperGetKey(nKeyCode, vname, Block);
            // The variable now holds a number that changes at run time. ReplaceVar passes null
            // sets and skips this step.
            if (nvn != null)
            {
                nvn.Add(vname);
                svn.Remove(vname);
                if (ovn != null)
                    ovn.Remove(vname);
            }
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(KeyCode.ReplaceVar(vname, oe, envn, esvn, eovn), null, null, null);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return KeyCode.GetAllExprs();
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)2);
            KeyCode.Save(bw);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperGetKey();
            res.KeyCode = InputNValue.Load(br);
            res.vname = br.ReadString();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("GetKey ");
            sb.Append(KeyCode.ToString());
            sb.Append(" ");
            sb.Append(vname);
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstGetKey

    /// <summary>
    /// Writes 1 to vname when a fixed key is held down and 0 otherwise.
    /// </summary>
    public sealed class OperConstGetKey : OperStmBase
    {
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern short GetKeyState(int nVirtKey);

        public byte KeyCode;
        public string vname;

        protected internal OperConstGetKey()
        {
            if (string.IsNullOrEmpty(vname))
                vname = "";
        }

        public OperConstGetKey(byte keyCode_, string vname, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.vname = vname;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstGetKey;
            if (oper == null) return false;
            return KeyCode == oper.KeyCode && vname == oper.vname;
        }

        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(vname, this.Block.fname);
        }

        /// <summary>
        /// Never replaces the statement; only records the variable as a run-time number.
        /// </summary>
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null)
                ovn.Remove(vname);
            return this;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        internal void Calc(ExecutingContext ec)
        {
            bool pressed = (GetKeyState(KeyCode) & 0x8000) != 0;
            ec.SetVar(vname, pressed ? 1.0 : 0.0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            bool pressed = (ec.OwnerScript.SupprIO.ks[KeyCode] & 0x80) != 0;
            ec.SetVar(vname, pressed ? 1.0 : 0.0);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)0x82);
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstGetKey();
            res.KeyCode = br.ReadByte();
            res.vname = br.ReadString();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("GetKey {0} {1} [Const]", KeyCode, vname);
        }
    }

    #endregion

    #region OperConstGetKeyTrigger

    /// <summary>
    /// Writes 1 to vname when the toggle bit of a fixed key is set and 0 otherwise, as
    /// OperGetKeyTrigger does.
    /// </summary>
    public sealed class OperConstGetKeyTrigger : OperStmBase
    {
        public byte KeyCode;
        public string vname;

        protected internal OperConstGetKeyTrigger()
        {
            if (string.IsNullOrEmpty(vname))
                vname = "";
        }

        public OperConstGetKeyTrigger(byte keyCode_, string vname, StmBlock bl)
        {
            this.KeyCode = keyCode_;
            this.vname = vname;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstGetKeyTrigger;
            if (oper == null) return false;
            return KeyCode == oper.KeyCode && vname == oper.vname;
        }

        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(vname, this.Block.fname);
        }

        /// <summary>
        /// Never replaces the statement; only records the variable as a run-time number.
        /// </summary>
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null)
                ovn.Remove(vname);
            return this;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        internal void Calc(ExecutingContext ec)
        {
            bool toggled = (OperGetKeyTrigger.GetKeyState(KeyCode) & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            bool toggled = (ec.OwnerScript.SupprIO.ks[KeyCode] & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)0x83);
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstGetKeyTrigger();
            res.KeyCode = br.ReadByte();
            res.vname = br.ReadString();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                OwnerScript.SupprIO != null ? (Action<ExecutingContext>)CalcSuppr : Calc
            };
        }

        public override string ToString()
        {
            return String.Format("GetKeyTrigger {0} {1} [Const]", KeyCode, vname);
        }
    }

    #endregion

    #endregion

    #region Other statements

    #region OperSleep

    /// <summary>
    /// Waits Length milliseconds; a constant length makes it OperConstSleep. Not an IO statement, so
    /// it also waits with SupprIO.
    /// </summary>
    public sealed class OperSleep : OperStmBase
    {
        public InputNValue Length;

        protected internal OperSleep()
        { }

        public OperSleep(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            Length = new DInputNValue(par[1]);
        }

        public OperSleep(InputNValue length_, StmBlock bl)
        {
            this.Length = length_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperSleep;
            if (oper == null) return false;
            return Length.IsSame(oper.Length);
        }

        internal void Calc(ExecutingContext ec)
        {
            var ms = NumToInt(null, Length.res);
            if (ms < 0)
                throw new InvalidSleepLengthException(this.OwnerScript, ms);
            Thread.Sleep(ms);
        }

        public StmBase Simplify(InputNValue nLength)
        {
            StmBase res;
            if (nLength is SInputNValue)
            {
                var ms = NumToInt(null, nLength.res);
                if (ms < 0)
                    throw new InvalidSleepLengthException(this.OwnerScript, ms);
                res = new OperConstSleep(ms, Block);
            }
            else if (Length == nLength)
                res = this;
            else
                res = new OperSleep(nLength, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Length.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Length.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Length.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Length.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)6);
            bw.Write((byte)1);
            Length.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperSleep();
            res.Length = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Length.GetCalc(),
                Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Sleep ");
            sb.Append(Length.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstSleep

    /// <summary>
    /// Waits a fixed, non-negative number of milliseconds.
    /// </summary>
    public sealed class OperConstSleep : OperStmBase
    {
        public int Length;

        protected internal OperConstSleep()
        { }

        public OperConstSleep(int length_, StmBlock bl)
        {
            this.Length = length_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstSleep;
            if (oper == null) return false;
            return Length == oper.Length;
        }

        internal void Calc(ExecutingContext ec)
        {
            Thread.Sleep(Length);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)6);
            bw.Write((byte)0x81);
            bw.Write(Length);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstSleep();
            res.Length = br.ReadInt32();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Sleep {0} [Const]", Length);
        }
    }

    #endregion

    #region OperRandom

    /// <summary>
    /// Writes to vname a whole random number from 0 up to, not including, Max. The value changes
    /// on every run, so there is no constant form.
    /// </summary>
    public sealed class OperRandom : OperStmBase
    {
        internal static readonly Random rnd = new Random();
        public InputNValue Max;
        public string vname;

        protected internal OperRandom()
        {
            if (string.IsNullOrEmpty(vname))
                vname = "";
        }

        public OperRandom(StmBlock bl, string[] par)
        {
            if (par.Length < 3)
                throw new InsufficientStmParamCount(bl.OwnerScript, 3, par);
            this.vname = par[1];
            Max = new DInputNValue(par[2]);
        }

        public OperRandom(InputNValue max_, string vname, StmBlock bl)
        {
            this.Max = max_;
            this.vname = vname;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperRandom;
            if (oper == null) return false;
            return Max.IsSame(oper.Max) && vname == oper.vname;
        }

        public override void CheckSngDef()
        {
            this.OwnerScript.CheckCanOverride(vname, this.Block.fname);
        }

        internal void Calc(ExecutingContext ec)
        {
            double fraction;
            lock (rnd)
                fraction = rnd.NextDouble();
            ec.SetVar(vname, Math.Floor(fraction * Max.res));
        }

        public StmBase Simplify(InputNValue nMax, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            if (Max == nMax)
                res = this;
            else
                res = new OperRandom(nMax, vname, Block);
            // The variable now holds a number that changes at run time. ReplaceVar passes null
            // sets and skips this step.
            if (nvn != null)
            {
                nvn.Add(vname);
                svn.Remove(vname);
                if (ovn != null)
                    ovn.Remove(vname);
            }
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Max.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Max.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Max.ReplaceVar(vname, oe, envn, esvn, eovn), null, null, null);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Max.GetAllExprs();
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)6);
            bw.Write((byte)2);
            bw.Write(vname);
            Max.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperRandom();
            res.vname = br.ReadString();
            res.Max = InputNValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Max.GetCalc(),
                Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Random ");
            sb.Append(vname);
            sb.Append(" ");
            sb.Append(Max.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperOutput

    /// <summary>
    /// Sends Text to the script's Output; a constant text makes it OperConstOutput.
    /// </summary>
    public sealed class OperOutput : OperStmBase
    {
        public InputSValue Text;

        protected internal OperOutput()
        { }

        public OperOutput(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            Text = new DInputSValue(par[1]);
        }

        public OperOutput(InputSValue text_, StmBlock bl)
        {
            this.Text = text_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperOutput;
            if (oper == null) return false;
            return Text.IsSame(oper.Text);
        }

        internal void Calc(ExecutingContext ec)
        {
            if (ec.OwnerScript.Output == null)
                throw new OutputStreamEmptyException(null);
            ec.OwnerScript.Output(Text.res);
        }

        public StmBase Simplify(InputSValue nText)
        {
            StmBase res;
            if (nText is SInputSValue)
                res = new OperConstOutput(nText.res, Block);
            else if (Text == nText)
                res = this;
            else
                res = new OperOutput(nText, Block);
            return res;
        }

        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Text.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Text.FinalOptimize(nvn, svn, ovn));
        }

        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return Simplify(Text.ReplaceVar(vname, oe, envn, esvn, eovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Text.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)6);
            bw.Write((byte)3);
            Text.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperOutput();
            res.Text = InputSValue.Load(br);
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Text.GetCalc(),
                Calc
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Output ");
            sb.Append(Text.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }
    }

    #endregion

    #region OperConstOutput

    /// <summary>
    /// Sends a fixed text to the script's Output.
    /// </summary>
    public sealed class OperConstOutput : OperStmBase
    {
        public string Text;

        protected internal OperConstOutput()
        { }

        public OperConstOutput(string text_, StmBlock bl)
        {
            this.Text = text_;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }

        public override bool IsSame(StmBase stm)
        {
            var oper = stm as OperConstOutput;
            if (oper == null) return false;
            return Text == oper.Text;
        }

        internal void Calc(ExecutingContext ec)
        {
            if (ec.OwnerScript.Output == null)
                throw new OutputStreamEmptyException(null);
            ec.OwnerScript.Output(Text);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)6);
            bw.Write((byte)0x83);
            bw.Write(Text);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var res = new OperConstOutput();
            res.Text = br.ReadString();
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                Calc
            };
        }

        public override string ToString()
        {
            return String.Format("Output \"{0}\" [Const]", Text);
        }
    }

    #endregion

    #endregion
}
