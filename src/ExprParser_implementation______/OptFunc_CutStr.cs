using PABCSystem;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ExprParser_implementation______
{
    /// <summary>
    /// Function node for "CutStr": returns the characters between two inclusive indices of a
    /// string.
    /// </summary>
    public sealed class OptFunc_CutStr
            :
            ExprParser.OptSFuncExpr
    {
        public void Initialize()
        {
        }

        public override void CheckParams()
        {
            this.CheckParamsBase();
        }

        public override System.Type[] GetTps()
        {
            var nwf54 =
            new System.Type[3 - 0]
            {
                typeof(string),
                typeof(double),
                typeof(double),
            };
            return nwf54;
        }

        public void Calc()
        {
            var f0 = ExprParser.OptExprBase.ObjToNum(Args[1].GetRes());
            var f1 = ExprParser.OptExprBase.ObjToNum(Args[2].GetRes());
            // NaN and infinities cannot become integers, so they are rejected before rounding.
            if (Double.IsNaN(f0) || Double.IsInfinity(f0))
                throw new ExprParser.CannotConvertToIntException(this, f0);
            if (Double.IsNaN(f1) || Double.IsInfinity(f1))
                throw new ExprParser.CannotConvertToIntException(this, f1);
            // Adding 0.5 and truncating rounds to the nearest index for non-negative values: 2.4
            // gives 2 and 2.6 gives 3.
            var l0 = new BigInteger(f0 + 0.5);
            var l1 = new BigInteger(f1 + 0.5);
            // The bounds may come in either order; after the swap l0 is never greater than l1.
            if (l1 < l0)
                PABCSystem.PABCSystem.Swap(ref l0, ref l1);
            res = ExprParser.OptExprBase.ObjToStr(Args[0].GetRes());
            // Both indices must lie inside the string; an empty string always fails this check.
            if (l0 < 0 || l1 < 0)
                throw new ExprParser.CutOutOfRangeException(this, res, l0, l1);
            if (l0 >= res.Length || l1 >= res.Length)
                throw new ExprParser.CutOutOfRangeException(this, res, l0, l1);
            // The range checks above ensure both values fit in an int.
            var l00 = (int)l0;
            var l11 = (int)l1;
            // The end index is inclusive: cutting "hello" from 1 to 3 gives "ell".
            res = res.Substring(l00, l11 - l00 + 1);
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
            // Type tag pair (5, 6) identifies this class in a saved stream.
            bw.Write((byte)5);
            bw.Write((byte)6);
            base.Save(bw);
        }

        public OptFunc_CutStr(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn) :
            base(br, "CutStr", nvn, svn, ovn)
        {
            Initialize();
        }

        public OptFunc_CutStr(ExprParser.OptExprBase[] par)
        {
            Initialize();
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
            Initialize();
        }

        static
        OptFunc_CutStr()
        {
        }
    }
}
