using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Numerics;

namespace ExprParser
{

    /// <summary>
    /// Represents expression like 'sexpr*nexpr'
    /// </summary>
    public sealed class OptSNMltExpr : OptSExprBase, IOptMltExpr
    {
        /// <summary>
        /// Base subexpr of type OptSExprBase
        /// </summary>
        public OptSExprBase Base;
        /// <summary>
        /// Positive subexpr of type OptNExprBase
        /// </summary>
        public OptNExprBase Positive;

        #region Regular Methods
        internal void Calc()
        {
            string tBase;
            tBase = Base.res;
            BigInteger Positive;
            {
                double PositiveDouble;
                PositiveDouble = this.Positive.res;
                // NaN or infinity cannot be turned into a whole count, so these are rejected
                // before conversion.
                if (double.IsNaN(PositiveDouble) || double.IsInfinity(PositiveDouble))
                    throw new CannotConvertToIntException(this, PositiveDouble);
                // Rounds half up by adding 0.5 before BigInteger truncates toward zero, so 2.5
                // gives 3 and 2.4 gives 2; -0.4 becomes 0 and passes the sign check below.
                Positive = new BigInteger(PositiveDouble + 0.5);
            }
            if (Positive < 0)
                throw new CanNotMltNegStringException(this, Positive);
            BigInteger BRes;
            BRes = Positive * tBase.Length;
            // The total length is checked as a BigInteger so that a huge count times a long base
            // cannot overflow; e.g. 3 repeats of a 4-char base reserve exactly 12 chars.
            if (BRes > int.MaxValue)
                throw new TooBigStringException(this, BRes);
            StringBuilder res;
            res = new StringBuilder((int)BRes);
            // With an empty base BRes is 0, so a count above int.MaxValue is never cast.
            for (int i = 1, n = (int)BigInteger.Min(Positive, BRes); i <= n; i++)
                res.Append(tBase);
            this.res = res.ToString();
        }

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            IOptExpr res;
            // If f returns a node of another kind, the as-cast gives null and that null is stored
            // in the new node.
            OptSExprBase newBase = f(Base) as OptSExprBase;
            OptNExprBase newPositive = f(Positive) as OptNExprBase;
            // Reference comparison: the same node is returned when neither child changed, so
            // callers can detect that nothing was rewritten.
            if ((object)Base == newBase && (object)Positive == newPositive)
                res = this;
            else
            {
                OptSNMltExpr tmp = new OptSNMltExpr();
                tmp.Base = newBase;
                tmp.Positive = newPositive;
                res = tmp;
            }
            return res;
        }

        /// <summary>
        /// Creates new OptSNMltExpr
        /// </summary>
        /// <param name="Base">Base subexpr of type OptSExprBase</param>
        /// <param name="Positive">Positive subexpr of type OptNExprBase</param>
        public OptSNMltExpr(OptSExprBase Base, OptNExprBase Positive)
        {
            this.Base = Base;
            this.Positive = Positive;
        }

        /// <summary>
        /// Copy this OptExprBase
        /// </summary>
        /// <returns>Copy of this OptExprBase</returns>
        public override OptExprBase Copy()
        {
            OptExprBase res = new OptSNMltExpr((OptSExprBase)Base.Copy(), (OptNExprBase)Positive.Copy());
            return res;
        }

        /// <summary>
        /// A repeat has no divisor part, so nothing is negative.
        /// </summary>
        public bool AnyNegative()
        {
            bool res = false;
            return res;
        }

        /// <summary>
        /// All that we can call to do positive stack
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return new OptExprBase[] { Base, Positive };
        }

        /// <summary>
        /// All that we can call to do negative stack
        /// </summary>
        public IEnumerable<OptExprBase> GetNegative()
        {
            // Empty: this product has no factors on the negative side.
            return new OptExprBase[0];
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {

            #region Optimize Subs

            var tmpears = (TransformAllSubExprs(new OptimizeContext(nvn, svn, ovn).OptimizeExpr) as OptSNMltExpr);

            #endregion

            #region Change Base If Merged MltExpr

            OptSNMltExpr tmpear;
            // A nested product as base is flattened: its single string factor becomes the new base
            // and all its numeric factors join the count, so (s*2)*3 becomes s*(2*3).
            if (tmpears.Base is IOptMltExpr to)
            {
                tmpear = new OptSNMltExpr();
                var newPositive = new OptNNMltExpr();
                foreach (OptExprBase tmp2 in to.GetPositive())
                    if (tmp2 is OptSExprBase)
                        if (tmpear.Base == null)
                            tmpear.Base = tmp2 as OptSExprBase;
                        else
                            throw new CannotMltALotStringsException(null, new object[] { null, null });
                    else
                        newPositive.Positive.Add(OptExprBase.AsDefinitelyNumExpr(tmp2, () => throw new CannotMltALotStringsException(null, new object[] { null, null })));
                // An existing numeric product count is spliced in, keeping its divisors as
                // divisors rather than nesting it.
                if (tmpears.Positive is OptNNMltExpr oen)
                {
                    newPositive.Positive.AddRange(oen.Positive);
                    newPositive.Negative.AddRange(oen.Negative);
                }
                else
                    newPositive.Positive.Add(tmpears.Positive);
                tmpear.Positive = newPositive;
            }
            else
                tmpear = tmpears;

            #endregion

            #region Calc If Single Numbers
            // Both sides constant: the repeat is computed now with the same rounding and limits as
            // Calc and replaced by a string literal.
            if (tmpear.Base is IOptLiteralExpr && tmpear.Positive is IOptLiteralExpr)
            {
                string tBase;
                tBase = tmpear.Base.res;
                BigInteger Positive;
                {
                    double PositiveDouble;
                    PositiveDouble = tmpear.Positive.res;
                    if (double.IsNaN(PositiveDouble) || double.IsInfinity(PositiveDouble))
                        throw new CannotConvertToIntException(this, PositiveDouble);
                    Positive = new BigInteger(PositiveDouble + 0.5);
                }
                if (Positive < 0)
                    throw new CanNotMltNegStringException(this, Positive);
                BigInteger BRes;
                BRes = Positive * tBase.Length;
                if (BRes > int.MaxValue)
                    throw new TooBigStringException(this, BRes);
                StringBuilder res;
                res = new StringBuilder((int)BRes);
                for (int i = 1, n = (int)BigInteger.Min(Positive, BRes); i <= n; i++)
                    res.Append(tBase);


                IOptExpr respres;
                respres = new OptSLiteralExpr(res.ToString());
                return respres;
            }

            // A constant count of exactly 1 leaves the base unchanged, so the node is dropped.
            if (tmpear.Positive is IOptLiteralExpr && tmpear.Positive.res == 1)
            {
                IOptExpr respres;
                respres = tmpear.Base;
                return respres;
            }
            #endregion

            else
            {
                IOptExpr respres;
                respres = tmpear;
                return respres;
            }

        }

        public override void ClampLists()
        {
            Base.ClampLists();
            this.Positive.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            var deducer = new SubExprTypeDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks);
            // This node yields a string, so a context that does not accept strings is a type
            // conflict.
            if (CB_S == false)
                throw new ConflictingExprTypesException(null, null);
            // The base is checked in a string-only context and the count in a number-only context.
            Base.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, false, true, NumChecks, StrChecks);
            Positive.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false, NumChecks, StrChecks);
        }

        public override bool IsSame(IOptExpr oe)
        {
            // Repetition is not commutative, so operands are compared in their own positions only.
            const bool compareTo = true;

            if (!(oe is OptSNMltExpr tmp))
                return false;
            bool res = (tmp.Base.IsSame(Base) && compareTo && tmp.Positive.IsSame(Positive));

            return res;
        }

        public override IEnumerable<Action> GetCalc()
        {
            var res = new BaseAndPositiveCalcSequence();
            res.tu = this;
            return res;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            // The two tag bytes pick this node kind on load and must match what the loading
            // constructor expects.
            bw.Write((byte)OptExprsTypes.ExprMlt);
            bw.Write((byte)OptExprMltOpTypes.SN);
            Base.Save(bw);
            this.Positive.Save(bw);
        }

        public OptSNMltExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            // Children are read in the order Save writes them: base first, then count.
            Base = (OptSExprBase)OptExprBase.Load(br, nv, sv, ov);
            this.Positive = (OptNExprBase)OptExprBase.Load(br, nv, sv, ov);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            string res = "";
            
            StringBuilder tmpsb = new StringBuilder();
            // Always parenthesized so the printed form keeps its grouping inside larger
            // expressions.
            tmpsb.Append("(");
            tmpsb.Append(Base.ToString(nvn, svn, ovn));
            tmpsb.Append("*");
            tmpsb.Append(Positive.ToString(nvn, svn, ovn));
            tmpsb.Append(")");
            res = tmpsb.ToString();
            return res;
        }

        #endregion

        #region ItemsCount Methods

        protected internal OptSNMltExpr() { }

        protected internal void ThrowTooManyStrings()
        {
            throw new CannotMltALotStringsException(null, new object[] { null, null });
        }

        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }


        #endregion

    }

}
