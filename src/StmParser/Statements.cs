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

        public OperGetKeyTrigger(InputNValue kk, string vname, StmBlock bl)
        {
            InitKeyTrigger();
            this.KeyCode = kk;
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
            bool re = (GetKeyState((byte)val) & 1) == 1;
            ec.SetVar(vname, re ? 1.0 : 0.0);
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
            bool re = (ec.OwnerScript.SupprIO.ks[val] & 1) == 1;
            ec.SetVar(vname, re ? 1.0 : 0.0);
        }

        /// <summary>
        /// Shared by Optimize, FinalOptimize and ReplaceVar. A constant key code becomes
        /// OperConstGetKeyTrigger, an unchanged expression keeps this instance, and anything else
        /// builds a new statement.
        /// </summary>
        public StmBase Simplify(InputNValue nkk, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            // A constant key is checked now, so a bad key code fails during optimization instead
            // of at run time.
            if (nkk is SInputNValue)
            {
                var k_ = NumToInt(null, nkk.res);
                if ((k_ < 1) || (k_ > 254))
                {
                    throw new InvalidKeyCodeException(this.OwnerScript, k_);
                }
                res = new OperConstGetKeyTrigger((byte)k_, vname, Block);
            }
            else if (KeyCode == nkk)
                res = this;
            else
                res = new OperGetKeyTrigger(nkk, vname, Block);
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
            string res = "";
            var sb = new StringBuilder();
            sb.Append("GetKeyTrigger ");
            sb.Append(KeyCode.ToString());
            sb.Append(" ");
            sb.Append(vname);
            AddVarTypesComments(sb, KeyCode.GetAllExprs());
            res = sb.ToString();
            return res;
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
            StmBase res = this;
            nvn.Add(x);
            svn.Remove(x);
            if (ovn != null)
                ovn.Remove(x);
            nvn.Add(y);
            svn.Remove(y);
            if (ovn != null)
                ovn.Remove(y);
            return res;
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
            string res = "";
            res = String.Format("GetMousePos {0} {1} [Const]", x, y);
            return res;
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
            string res = "";
            res = "Susp [Const]";
            return res;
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
            StmBase res = null;
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
            };
        }

        public override string ToString()
        {
            string res = "";
            res = "Return [Const]";
            return res;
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
        /// otp, and only when otp is set.
        /// </summary>
        internal static void CalcSuppr(ExecutingContext ec)
        {
            if (ec.OwnerScript.otp != null)
            {
                ec.OwnerScript.otp("%halted");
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
            string res = "";
            res = "Halt [Const]";
            return res;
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
        /// The header bytes 5,129 are the same ones OperWrapedJump writes, so a loaded statement
        /// comes back as one of the two types only.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)5);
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
            string res = "";
            res = String.Format("Jump {0} [Const]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
            return res;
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
            bw.Write((byte)5);
            bw.Write((byte)129);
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
            string res = "";
            res = String.Format("Jump {0} [Wrapped]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
            return res;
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
        /// The header bytes 5,131 are shared with OperWrapedCall.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)5);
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
            string res = "";
            res = String.Format("Call {0} [Const]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
            return res;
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
            bw.Write((byte)5);
            bw.Write((byte)131);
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
            string res = "";
            res = String.Format("Call {0} [Wrapped]",
                (new StaticStmBlockRef(CalledBlock)).ToString());
            return res;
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
            bw.Write((byte)5);
            bw.Write((byte)1);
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
            string res = "";
            var sb = new StringBuilder();
            sb.Append("Jump ");
            sb.Append(CalledBlock.ToString());
            AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            res = sb.ToString();
            return res;
        }
    }

    #endregion
    #endregion
}
