/*
 * Models a conditional call: each run evaluates both operands against the context's numeric and
 * string variables and compares them with comp_obj. It then pushes the current continuation as
 * OperCall does and redirects execution to one of two blocks. Optimize, FinalOptimize and
 * ReplaceVar rewrite all four parts and hand them to Simplify. When optimizing and both operands
 * have become literals, Simplify settles the branch there and replaces the statement with a single
 * call, optimized again through the context object's delegate.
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
    /// Условный вызов процедур:
    /// если LeftExpr comp RightExpr то вызывается CalledBlock1 иначе вызывается CalledBlock2.
    /// В байт-коде "<code>CallIf e1 comp e2 CalledBlock1 CalledBlock2</code>"
    /// </summary>
    public sealed class OperCallIf : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public OptExprWrapper LeftExpr;
        public OptExprWrapper RightExpr;
        public comprT compr;
        public StmBlockRef CalledBlock1;
        public StmBlockRef CalledBlock2;
        /// <summary>
        /// The push comes before the operands are evaluated, so it happens whichever branch is
        /// taken; CalledBlock1 is chosen only when comp_obj returns true.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.Push(ec.next);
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
        /// par[1] and par[3] are the operand texts, par[2] the comparison, and par[4], par[5] the
        /// true and false block names. Fewer than six entries throw, and extra ones are ignored.
        /// </summary>
        public OperCallIf(StmBlock bl, string[] par)
        {
            if (par.Length < 6)
                throw new InsufficientStmParamCount(bl.OwnerScript, 6, par);
            // The comparison must be one character, so "<=" fails here by length and "!" fails in
            // the switch below.
            if (par[2].Length != 1)
                throw new InvalidCompNameException(bl.OwnerScript, par[2]);
            switch (par[2][0])
            {
                case '=': this.compr = comprT.Equal; break;
                case '<': this.compr = comprT.less; break;
                case '>': this.compr = comprT.more; break;
                default: throw new InvalidCompNameException(bl.OwnerScript, par[2]);
            }
            this.LeftExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
            this.RightExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
            this.CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]), bl.fname);
            this.CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]), bl.fname);
        }
        /// <summary>
        /// Equal only for another OperCallIf with the same compr and with IsSame operands and
        /// references.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            OperCallIf o = stm as OperCallIf;
            if (o == null) return false;
            return this.LeftExpr.IsSame(o.LeftExpr) &&
                this.RightExpr.IsSame(o.RightExpr) &&
                this.compr == o.compr &&
                this.CalledBlock1.IsSame(o.CalledBlock1) &&
                this.CalledBlock2.IsSame(o.CalledBlock2);
        }
        /// <summary>
        /// Compares as numbers only when both values are doubles; for example, 10.0 more 9.0 is
        /// true. Any other mix, such as a double against a string, compares the ObjToStr forms of
        /// both values instead.
        /// </summary>
        internal bool comp_obj(object o1, object o2)
        {
            if (o1 is double && o2 is double)
                switch (this.compr)
                {
                    case comprT.Equal: return (double)o1 == (double)o2;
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
            // Reached only for a compr outside the three known values, which makes the condition
            // false.
            return false;
        }
        public OperCallIf(OptExprWrapper e1, OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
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
        /// Folding needs a non-null prev_bls and both rewritten operands to be literals; ReplaceVar
        /// passes null, so it never folds. Example: literal results 3.0 and 5.0 with less give
        /// true, so nCalledBlock1 is kept and optf receives a call to it.
        /// </summary>
        public StmBase Simplify(IEnumerable<StmBlock> prev_bls, OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            if (prev_bls != null && ne1.GetMain() is IOptLiteralExpr && ne2.GetMain() is IOptLiteralExpr)
            {
                StmBlockRef new_call_ref = this.comp_obj(ne1.GetMain().GetRes(), ne2.GetMain().GetRes()) ? nCalledBlock1 : nCalledBlock2;
                // A static reference with jci_aggressive_unwrap set becomes an OperWrapedCall on
                // the block itself; otherwise an OperCall keeps the reference as it is.
                if (new_call_ref is StaticStmBlockRef ss_blref && OwnerScript.settings.jci_aggressive_unwrap)
                    return optf(new OperWrapedCall(ss_blref.bl, Block));
                else
                    return optf(new OperCall(new_call_ref, Block));
            }
            else if (this.LeftExpr == ne1 && this.RightExpr == ne2 && this.CalledBlock1 == nCalledBlock1 && this.CalledBlock2 == nCalledBlock2)
                return this;
            // When all four parts equal the current ones by ==, the branch above returns this.
            // Otherwise a new statement keeps compr and Block and takes the rewritten parts.
            return new OperCallIf(ne1, ne2, this.compr, nCalledBlock1, nCalledBlock2, Block);
        }
        public override StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            // The context carries prev_bls and both name sets so that its OptimizeStatement can
            // optimize whatever call Simplify produces with the same inputs.
            var ctx = new CallIfOptimizeContext(prev_bls, nvn, svn);
            return this.Simplify(ctx.prev_bls, LeftExpr.Optimize(ctx.NumVarNames, ctx.StrVarNames),
                RightExpr.Optimize(ctx.NumVarNames, ctx.StrVarNames), CalledBlock1.Optimize(OwnerScript, ctx.NumVarNames, ctx.StrVarNames), CalledBlock2.Optimize(OwnerScript, ctx.NumVarNames, ctx.StrVarNames), ctx.OptimizeStatement);
        }
        public override StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            var ctx = new CallIfFinalOptimizeContext(prev_bls, nvn, svn, ovn);
            return this.Simplify(ctx.prev_bls, LeftExpr.FinalOptimize(ctx.NumVarNames, ctx.StrVarNames, ctx.ObjVarNames),
                RightExpr.FinalOptimize(ctx.NumVarNames, ctx.StrVarNames, ctx.ObjVarNames), CalledBlock1.FinalOptimize(OwnerScript, ctx.NumVarNames, ctx.StrVarNames, ctx.ObjVarNames),
                CalledBlock2.FinalOptimize(OwnerScript, ctx.NumVarNames, ctx.StrVarNames, ctx.ObjVarNames), ctx.FinalOptimizeStatement);
        }
        /// <summary>
        /// Passes null for prev_bls and the identity delegate, so substitution only rebuilds the
        /// statement and never turns it into a call.
        /// </summary>
        public override StmBase ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return this.Simplify(null, LeftExpr.ReplaceVar(vname, oe, envn, esvn, eovn),
                RightExpr.ReplaceVar(vname, oe, envn, esvn, eovn), CalledBlock1.ReplaceVar(vname, oe, envn, esvn, eovn),
                CalledBlock2.ReplaceVar(vname, oe, envn, esvn, eovn), a => a);
        }
        /// <summary>
        /// Reference expressions come first, then LeftExpr and RightExpr; ToString gathers the same
        /// set in another order.
        /// </summary>
        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock1.GetAllExprs()
                .Concat(CalledBlock2.GetAllExprs())
                .Concat(new[] { LeftExpr }).Concat(new[] { RightExpr });
        }
        public override void Save(BinaryWriter bw)
        {
            // After the base data come StmCode, the CallIf type, LeftExpr, the compr byte,
            // RightExpr, CalledBlock1 and CalledBlock2. Load reads them in the same order,
            // starting from LeftExpr.
            base.Save(bw);
            bw.Write((byte)PCUCode.StmCode);
            bw.Write((byte)StmType.CallIf);
            this.LeftExpr.Save(bw);
            bw.Write((byte)this.compr);
            this.RightExpr.Save(bw);
            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            OperCallIf o = new OperCallIf();
            o.LeftExpr = OptExprWrapper.Load(br);
            // A compr byte other than the three known values throws InvalidComprTException rather
            // than storing an unlisted enum value.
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
        /// Gives the single character the string constructor accepts; an unknown compr gives an
        /// empty string.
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
            sb.Append("CallIf ");
            sb.Append(LeftExpr);
            sb.Append(" ");
            sb.Append(this.GetComprStr());
            sb.Append(" ");
            sb.Append(RightExpr);
            sb.Append(" ");
            sb.Append(CalledBlock1);
            sb.Append(" ");
            sb.Append(CalledBlock2);
            // Type comments cover the operands first, then both references' expressions.
            StmBase.AddVarTypesComments(sb, new[] { LeftExpr, RightExpr }.AsEnumerable().Concat(CalledBlock1.GetAllExprs())
                .Concat(CalledBlock2.GetAllExprs()));
            return sb.ToString();
        }
        protected internal OperCallIf() { }
    }
}
