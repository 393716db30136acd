/*
 * Implements the round function node with one numeric argument. Calc reads the argument's result,
 * already computed by the actions from the base GetCalc, and stores its rounded value in res. Save
 * writes the tag pair 5, 8 before the base data.
 */
using PABCSystem;
using System;
using System.Collections.Generic;

namespace ExprParser_implementation______
{
    public sealed class OptFunc_Round
            :
            ExprParser.OptNFuncExpr
    {

        public override void CheckParams()
        {
            this.CheckParamsBase();
        }

        public override System.Type[] GetTps()
        {
            return new System.Type[1]
            {
                typeof(double),
            };
        }

        public void Calc()
        {
            var par_res = Args[0].GetRes();
            // Math.Round without a mode rounds midpoints to the nearest even number, so 2.5 gives
            // 2 and 3.5 gives 4, unlike the +0.5 rounding of cut bounds. A non-double argument
            // throws InvalidFuncParamTypesException for parameter 0.
            if (par_res is double)
                res = Math.Round((double)par_res);
            else
                throw new ExprParser.InvalidFuncParamTypesException(this, name, 0, typeof(double), par_res?.GetType());
        }

        public IEnumerable<Action> GetBaseCalc()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            {
                // The iterator is lazy: the argument actions come first, then Calc.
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
            bw.Write((byte)8);
            base.Save(bw);
        }

        public OptFunc_Round(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn) :
            base(br, "Round", nvn, svn, ovn)
        {
        }

        public OptFunc_Round(ExprParser.OptExprBase[] par)
        {
            this.Args = par;
            name = "Round";
            this.CheckParams();
        }

        public override ExprParser.IOptFuncExpr GetNewInst(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Round(par);
        }
        protected internal
        OptFunc_Round()
        {
        }
    }
}
