/*
 * Implements the string cut used both by the cutstr function and by var[a..b] suffixes: it takes a
 * string and two numeric bounds and returns the inclusive substring between them. Calc runs after
 * the argument actions yielded by GetCalc; it rounds and orders the bounds, checks them against
 * the string, and takes the substring. Save writes the tag pair 5, 6.
 */
using PABCSystem;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ExprParser_implementation______
{
    public sealed class OptFunc_CutStr
            :
            ExprParser.OptSFuncExpr
    {

        public override void CheckParams()
        {
            this.CheckParamsBase();
        }

        public override System.Type[] GetTps()
        {
            return new System.Type[3]
            {
                typeof(string),
                typeof(double),
                typeof(double),
            };
        }

        public void Calc()
        {
            var startNum = ExprParser.OptExprBase.ObjToNum(Args[1].GetRes());
            var endNum = ExprParser.OptExprBase.ObjToNum(Args[2].GetRes());
            if (Double.IsNaN(startNum) || Double.IsInfinity(startNum))
                throw new ExprParser.CannotConvertToIntException(this, startNum);
            if (Double.IsNaN(endNum) || Double.IsInfinity(endNum))
                throw new ExprParser.CannotConvertToIntException(this, endNum);
            // Adding 0.5 and letting the BigInteger constructor truncate rounds halves up for
            // non-negative values: 1.5 becomes 2 and 2.4 becomes 2, while -0.7 truncates to 0 and
            // passes. BigInteger keeps huge bounds from overflowing before the range checks.
            var start = new BigInteger(startNum + 0.5);
            var end = new BigInteger(endNum + 0.5);
            // The bounds may come in either order; after the swap start is never greater than end.
            if (end < start)
                PABCSystem.PABCSystem.Swap(ref start, ref end);
            res = ExprParser.OptExprBase.ObjToStr(Args[0].GetRes());
            if (start < 0 || end < 0)
                throw new ExprParser.CutOutOfRangeException(this, res, start, end);
            // Both bounds must be valid indices, so cutting an empty string always throws. Once
            // this check passes, the int casts below cannot overflow.
            if (start >= res.Length || end >= res.Length)
                throw new ExprParser.CutOutOfRangeException(this, res, start, end);
            var startIndex = (int)start;
            var endIndex = (int)end;
            // The end index is inclusive: "hello" cut with bounds 3 and 1 is swapped to 1..3 and
            // gives Substring(1, 3) = "ell".
            res = res.Substring(startIndex, endIndex - startIndex + 1);
        }

        public IEnumerable<Action> GetBaseCalc()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            {
                return CALC();
                IEnumerable<Action> CALC()
                {
                    foreach (var a in GetBaseCalc())
                        yield return a;
                    yield return Calc;
                }
            }
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)6);
            base.Save(bw);
        }

        public OptFunc_CutStr(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn) :
            base(br, "CutStr", nvn, svn, ovn)
        {
        }

        public OptFunc_CutStr(ExprParser.OptExprBase[] par)
        {
            this.Args = par;
            name = "CutStr";
            this.CheckParams();
        }

        public override ExprParser.IOptFuncExpr GetNewInst(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_CutStr(par);
        }
        protected internal
        OptFunc_CutStr()
        {
        }
    }
}
