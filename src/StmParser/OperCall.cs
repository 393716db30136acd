/*
 * Models an unconditional call to a block. At run time Calc saves the current continuation on the
 * context's stack and redirects execution to the referenced block. Optimize, FinalOptimize and
 * ReplaceVar rewrite only CalledBlock and pass it to Simplify, which can turn the statement into
 * an OperConstCall once the reference is static. Save and Load write and read one layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// Вызов процедуры CalledBlock.
    /// Обратите внимание, что блок CalledBlock попадает в блоки с новым контекстом.
    /// В байт-коде: "<code>Call CalledBlock</code>"
    /// </summary>
    public sealed class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;
        /// <summary>
        /// ec.next is pushed before it is overwritten; reversing the two steps would push the
        /// called block and lose the point to continue from.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.Push(ec.next);
            ec.next = CalledBlock.GetBlock(ec.OwnerScript);
        }
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new[] { CalledBlock }.AsEnumerable();
        }
        public OperCall(StmBlock bl, string[] par)
        {
            // par[1] holds the block name and later entries are ignored; the name is wrapped in a
            // DynamicStmBlockRef together with the owning block's fname.
            if (par.Length < 2)
                throw new InsufficientStmParamCount(bl.OwnerScript, 2, par);
            this.CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }
        public OperCall(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }
        public override bool IsSame(StmBase stm)
        {
            OperCall o = stm as OperCall;
            if (o == null) return false;
            return this.CalledBlock.IsSame(o.CalledBlock);
        }
        /// <summary>
        /// A static reference to a null block yields null instead of a statement, and any other
        /// static reference becomes an OperConstCall. A reference equal to CalledBlock by ==
        /// returns this unchanged; anything else builds a new OperCall.
        /// </summary>
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            if (nCalledBlock is StaticStmBlockRef ssret)
                return ssret.bl == null ? null : new OperConstCall(ssret.bl, Block);
            else if (CalledBlock == nCalledBlock)
                return this;
            return new OperCall(nCalledBlock, Block);
        }
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return this.Simplify(CalledBlock.Optimize(OwnerScript, nvn, svn));
        }
        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this.Simplify(CalledBlock.FinalOptimize(OwnerScript, nvn, svn, ovn));
        }
        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return this.Simplify(CalledBlock.ReplaceVar(vname, oe, envn, esvn, eovn));
        }
        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock.GetAllExprs();
        }
        public override void Save(BinaryWriter bw)
        {
            // Layout is base data, StmCode, the Call type byte, then the reference. Load reads
            // only the reference, so its caller must already have consumed the bytes before it.
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)StmType.Call);
            CalledBlock.Save(bw);
        }
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            OperCall o = new OperCall();
            o.CalledBlock = StmBlockRef.Load(br, bls);
            return o;
        }
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The reference's action is listed before Calc.
            return new[] { CalledBlock.GetCalc(), new Action<ExecutingContext>(this.Calc) }.AsEnumerable();
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Call ");
            sb.Append(CalledBlock);
            AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            return sb.ToString();
        }
        protected internal OperCall() { }
    }
}
