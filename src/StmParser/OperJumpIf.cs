/*
 * Models a conditional jump: each run evaluates both operands against the context's numeric and
 * string variables, compares them with comp_obj, and sets the next block to one of two targets.
 * Nothing is pushed, which is what sets it apart from OperCallIf. The rewrite passes all go
 * through Simplify, which settles the branch early when optimizing with two literal operands and
 * otherwise keeps or rebuilds the statement. Save and Load share one byte layout.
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
    /// Условный переход:
    /// если LeftExpr comp RightExpr то на CalledBlock1 иначе на CalledBlock2.
    /// В байт-коде "<code>JumpIf e1 comp e2 CalledBlock1 CalledBlock2</code>"
    /// </summary>
    public sealed class OperJumpIf : OperStmBase, IJumpOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public OptExprWrapper LeftExpr;
        public OptExprWrapper RightExpr;
        public comprT compr;
        public StmBlockRef CalledBlock1;
        public StmBlockRef CalledBlock2;
        /// <summary>
        /// Unlike a call, ec.next is overwritten with no push, so nothing records where the jump
        /// came from; CalledBlock1 is taken only when comp_obj returns true.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            object o1 = LeftExpr.Calc(ec.NumericVars, ec.StringVars);
            object o2 = RightExpr.Calc(ec.NumericVars, ec.StringVars);
            if (this.comp_obj(o1, o2))
                ec.next = CalledBlock1.GetBlock(ec.OwnerScript);
            else
                ec.next = CalledBlock2.GetBlock(ec.OwnerScript);
        }
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new[] { CalledBlock1, CalledBlock2 }.AsEnumerable();
        }
        /// <summary>
        /// Same token layout as OperCallIf: operand texts at par[1] and par[3], a one-character
        /// comparison at par[2], and true and false block names at par[4] and par[5]. Extra entries
        /// are ignored.
        /// </summary>
        public OperJumpIf(StmBlock bl, string[] par)
        {
            if (par.Length < 6)
                throw new InsufficientStmParamCount(bl.OwnerScript, 6, par);
            // For example, "<>" is rejected here by its length and "#" by the switch default.
            if (par[2].Length != 1)
                throw new InvalidCompNameException(bl.OwnerScript, par[2]);
            switch (par[2][0])
            { case '=': this.compr = comprT.Equal; break;
                case '<': this.compr = comprT.less; break;
                case '>': this.compr = comprT.more; break;
                default: throw new InvalidCompNameException(bl.OwnerScript, par[2]);
            }
            this.LeftExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
            this.RightExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
            this.CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]), bl.fname);
            this.CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]), bl.fname);
        }
        public OperJumpIf(OptExprWrapper e1, OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
        {
            this.LeftExpr = e1;
            this.RightExpr = e2;
            this.compr = compr;
            this.CalledBlock1 = CalledBlock1;
            this.CalledBlock2 = CalledBlock2;
            this.Block = bl;
            this.OwnerScript = bl.OwnerScript;
        }
        /// <summary>
        /// Matches only another OperJumpIf whose comparison, operands and both references are the
        /// same.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            OperJumpIf o = stm as OperJumpIf;
            if (o == null) return false;
            return this.LeftExpr.IsSame(o.LeftExpr) &&
                this.RightExpr.IsSame(o.RightExpr) &&
                this.compr == o.compr &&
                this.CalledBlock1.IsSame(o.CalledBlock1) &&
                this.CalledBlock2.IsSame(o.CalledBlock2);
        }
        /// <summary>
        /// Numeric comparison applies only when both values are doubles. Otherwise both sides go
        /// through ObjToStr, so 2.0 against a string operand is compared as text.
        /// </summary>
        internal bool comp_obj(object o1, object o2)
        {
            if (o1 is double && o2 is double)
                switch (this.compr)
                {
                    // Two NaN values count as equal here, although == alone is false for them. NaN
                    // < 1.0 and NaN > 1.0 both stay false, so a NaN operand takes CalledBlock2 for
                    // less and more.
                    case comprT.Equal: return (double)o1 == (double)o2 || double.IsNaN((double)o1) && double.IsNaN((double)o2);
                    case comprT.less: return ((double)o1) < ((double)o2);
                    case comprT.more: return ((double)o1) > ((double)o2);
                    default: return false;
                }
            switch (this.compr)
            {
                case comprT.Equal: return ObjToStr(o1) == ObjToStr(o2);
                case comprT.less: return ObjToStr(o1).CompareTo(ObjToStr(o2)) < 0;
                case comprT.more: return ObjToStr(o1).CompareTo(ObjToStr(o2)) > 0;
            }
            // Reached only for a compr outside the three known values, giving false and so
            // CalledBlock2.
            return false;
        }
        /// <summary>
        /// Folding requires a non-null prev_bls and literal operands; ReplaceVar passes null and
        /// never folds. Example: literals 7.0 and 7.0 with Equal give true, so nCalledBlock1
        /// becomes the only target and optf receives a jump to it.
        /// </summary>
        public StmBase Simplify(IEnumerable<StmBlock> prev_bls, OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            if (prev_bls != null && ne1.GetMain() is IOptLiteralExpr && ne2.GetMain() is IOptLiteralExpr)
            {
                StmBlockRef new_call_ref = this.comp_obj(ne1.GetMain().GetRes(), ne2.GetMain().GetRes()) ? nCalledBlock1 : nCalledBlock2;
                // With jci_aggressive_unwrap on, a static target becomes an OperWrapedJump on the
                // block itself. A dynamic target, or the setting off, gives an OperJump that keeps
                // the reference.
                if (new_call_ref is StaticStmBlockRef ss_blref && OwnerScript.settings.jci_aggressive_unwrap)
                    return optf(new OperWrapedJump(ss_blref.bl, Block));
                else
                    return optf(new OperJump(new_call_ref, Block));
            }
            else if (this.LeftExpr == ne1 && this.RightExpr == ne2 && this.CalledBlock1 == nCalledBlock1 && this.CalledBlock2 == nCalledBlock2)
                return this;
            // If all four parts equal the current ones by ==, the branch above returns this; any
            // change builds a new jump with the same compr and Block.
            return new OperJumpIf(ne1, ne2, this.compr, nCalledBlock1, nCalledBlock2, Block);
        }
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // The operands and references are optimized with the optimizer's DefinedVarNames and
            // SingleDefVarNames, and its OptimizeStmt optimizes the jump Simplify may produce.
            var ctx = new StmOptimizer(prev_bls, nvn, svn);
            return this.Simplify(ctx.prev_bls, LeftExpr.Optimize(ctx.DefinedVarNames, ctx.SingleDefVarNames),
                RightExpr.Optimize(ctx.DefinedVarNames, ctx.SingleDefVarNames), CalledBlock1.Optimize(OwnerScript, ctx.DefinedVarNames, ctx.SingleDefVarNames), CalledBlock2.Optimize(OwnerScript, ctx.DefinedVarNames, ctx.SingleDefVarNames), ctx.OptimizeStmt);
        }
        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // Same pattern with the final pass, adding OverrideVarNames and FinalOptimizeStmt.
            var ctx = new StmFinalOptimizer(prev_bls, nvn, svn, ovn);
            return this.Simplify(ctx.prev_bls, LeftExpr.FinalOptimize(ctx.DefinedVarNames, ctx.SingleDefVarNames, ctx.OverrideVarNames),
                RightExpr.FinalOptimize(ctx.DefinedVarNames, ctx.SingleDefVarNames, ctx.OverrideVarNames), CalledBlock1.FinalOptimize(OwnerScript, ctx.DefinedVarNames, ctx.SingleDefVarNames, ctx.OverrideVarNames),
                CalledBlock2.FinalOptimize(OwnerScript, ctx.DefinedVarNames, ctx.SingleDefVarNames, ctx.OverrideVarNames), ctx.FinalOptimizeStmt);
        }
        /// <summary>
        /// A null prev_bls and the identity delegate keep substitution from collapsing the
        /// condition into a jump.
        /// </summary>
        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return this.Simplify(null, LeftExpr.ReplaceVar(vname, oe, envn, esvn, eovn),
                RightExpr.ReplaceVar(vname, oe, envn, esvn, eovn), CalledBlock1.ReplaceVar(vname, oe, envn, esvn, eovn),
                CalledBlock2.ReplaceVar(vname, oe, envn, esvn, eovn), a => a);
        }
        /// <summary>
        /// Reference expressions come first, then the two operands.
        /// </summary>
        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock1.GetAllExprs()
                .Concat(CalledBlock2.GetAllExprs())
                .Concat(new[] { LeftExpr }).Concat(new[] { RightExpr });
        }
        public override void Save(BinaryWriter bw)
        {
            // After the base data come StmCode, the JumpIf type, LeftExpr, the compr byte,
            // RightExpr and both references; Load must read them back in this order.
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)StmType.JumpIf);
            this.LeftExpr.Save(bw);
            bw.Write((byte)this.compr);
            this.RightExpr.Save(bw);
            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            // Begins at LeftExpr, so the type byte is consumed before this is called; an unknown
            // compr byte throws InvalidComprTException.
            OperJumpIf o = new OperJumpIf();
            o.LeftExpr = OptExprWrapper.Load(br);
            byte code = br.ReadByte();
            switch (code)
            {
                case (byte)comprT.Equal: o.compr = comprT.Equal; break;
                case (byte)comprT.less: o.compr = comprT.less; break;
                case (byte)comprT.more: o.compr = comprT.more; break;
                default: throw new InvalidComprTException(code);
            }
            o.RightExpr = OptExprWrapper.Load(br);
            o.CalledBlock1 = StmBlockRef.Load(br, bls);
            o.CalledBlock2 = StmBlockRef.Load(br, bls);
            return o;
        }
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new[] { CalledBlock1.GetCalc(), CalledBlock2.GetCalc(), new Action<ExecutingContext>(this.Calc) }.AsEnumerable();
        }
        /// <summary>
        /// Inverse of the constructor's character switch; an unknown compr yields an empty string.
        /// </summary>
        public string GetComprStr()
        {
            string s = "";
            switch (this.compr)
            {
                case comprT.less: s = @"<"; break;
                case comprT.Equal: s = @"="; break;
                case comprT.more: s = @">"; break;
            }
            return s;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("JumpIf ");
            sb.Append(LeftExpr);
            sb.Append(" ");
            sb.Append(this.GetComprStr());
            sb.Append(" ");
            sb.Append(RightExpr);
            sb.Append(" ");
            sb.Append(CalledBlock1);
            sb.Append(" ");
            sb.Append(CalledBlock2);
            // Type comments cover both operands, then the references' expressions.
            StmBase.AddVarTypesComments(sb, new[] { LeftExpr, RightExpr }.AsEnumerable().Concat(CalledBlock1.GetAllExprs())
                .Concat(CalledBlock2.GetAllExprs()));
            return sb.ToString();
        }
        protected internal OperJumpIf() { }
    }
}
