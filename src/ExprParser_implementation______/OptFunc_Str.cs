/*
 * Implements the str function, which turns its single argument of any type into a string through
 * ObjToStr. Unlike the other shown functions it checks only the argument count, since its declared
 * parameter type is object. It also overrides Optimize to remove itself when the result is known
 * ahead of time. Save writes the tag pair 5, 5.
 */
using PABCSystem;
using System;
using System.Collections.Generic;

namespace ExprParser_implementation______
{
    public sealed class OptFunc_Str
            :
            ExprParser.OptSFuncExpr
    {

        public override void CheckParams()
        {
            if (!(Args.Length == 1))
                throw new ExprParser.InvalidFuncParamCountException(this, name, 1, Args.Length);
        }

        public override System.Type[] GetTps()
        {
            return new System.Type[1]
            {
                typeof(object),
            };
        }

        public void Calc()
        {
            res = ExprParser.OptExprBase.ObjToStr(Args[0].GetRes());
        }

        public override ExprParser.IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            // The argument is optimized first. A new Str node is built only when that produced a
            // different node; otherwise this one is reused.
            var par0opt = Args[0].Optimize(nvn, svn, ovn) as ExprParser.OptExprBase;
            var opt_self = (par0opt != Args[0] ? new OptFunc_Str(new ExprParser.OptExprBase[]
            {
                par0opt,
            }) : this);
            // A string-typed argument is returned as is, dropping the Str node. A literal argument
            // is converted now and folded into a string literal. Anything else keeps the call for
            // evaluation time.
            if (opt_self.Args[0] is ExprParser.OptSExprBase)
                return opt_self.Args[0];
            else if (opt_self.Args[0] is ExprParser.IOptLiteralExpr)
                return new ExprParser.OptSLiteralExpr(ExprParser.OptExprBase.ObjToStr(opt_self.Args[0].GetRes()));
            else
                return opt_self;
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
            bw.Write((byte)5);
            base.Save(bw);
        }

        public OptFunc_Str(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn) :
            base(br, "Str", nvn, svn, ovn)
        {
        }

        public OptFunc_Str(ExprParser.OptExprBase[] par)
        {
            this.Args = par;
            name = "Str";
            this.CheckParams();
        }

        public override ExprParser.IOptFuncExpr GetNewInst(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Str(par);
        }
        protected internal
        OptFunc_Str()
        {
        }
    }
}
