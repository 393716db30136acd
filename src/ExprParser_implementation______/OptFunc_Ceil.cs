/*
 * Implements the ceil function node: it takes one numeric argument and rounds it up with
 * Math.Ceiling. Its evaluation steps are the base class's argument actions followed by Calc, which
 * reads the argument's finished result, so Calc is only valid after those actions have run. Save
 * writes the tag pair 5, 9 before the base data, and the BinaryReader constructor hands loading to
 * the base with the name "Ceil".
 */
using PABCSystem;
using System;
using System.Collections.Generic;

namespace ExprParser_implementation______
{
    public sealed class OptFunc_Ceil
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
            // A non-double result, such as a string, raises InvalidFuncParamTypesException for
            // parameter 0. For example, ceil(-1.5) stores -1 and ceil(2.1) stores 3.
            var par_res = Args[0].GetRes();
            if (par_res is double)
                res = Math.Ceiling((double)par_res);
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
                // Lazy iterator: the argument actions, then Calc.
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
            bw.Write((byte)9);
            base.Save(bw);
        }

        public OptFunc_Ceil(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn) :
            base(br, "Ceil", nvn, svn, ovn)
        {
        }

        public OptFunc_Ceil(ExprParser.OptExprBase[] par)
        {
            this.Args = par;
            name = "Ceil";
            this.CheckParams();
        }

        public override ExprParser.IOptFuncExpr GetNewInst(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Ceil(par);
        }
        protected internal
        OptFunc_Ceil()
        {
        }
    }
}
