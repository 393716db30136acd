/*
 * Models an expression that repeats a string-valued subexpression a numeric number of times, and
 * evaluates, optimizes, type-checks, prints and serializes that node. Evaluation rounds the count
 * to an integer and rejects non-finite or negative counts and results longer than int.MaxValue
 * before appending the base string that many times. Optimize first optimizes both children, then
 * folds a base that is itself a multiplication into one string factor times a single numeric
 * product. It then computes the string outright when both sides are literals, or drops a literal
 * count of 1.
 */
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
        /// <summary>
        /// Reads the already evaluated res of both children, so they must be calculated before this
        /// is called, and stores the repeated string in this node's res.
        /// </summary>
        internal void Calc()
        {
            string tBase;
            tBase = Base.res;
            BigInteger count;
            {
                double countDouble;
                countDouble = this.Positive.res;
                if (double.IsNaN(countDouble) || double.IsInfinity(countDouble))
                    throw new CannotConvertToIntException(this, countDouble);
                // Rounds by adding 0.5 and then truncating toward zero: 2.4 gives 2 and 2.5 gives
                // 3, while -0.7 gives 0 rather than an error and -1.6 gives -1, which is rejected
                // below.
                count = new BigInteger(countDouble + 0.5);
            }
            if (count < 0)
                throw new CanNotMltNegStringException(this, count);
            BigInteger resLen;
            // The product is computed in BigInteger so it cannot overflow; for base "ab" and count
            // 3 it is 6, and the loop appends "ab" three times to give "ababab".
            resLen = count * tBase.Length;
            if (resLen > int.MaxValue)
                throw new TooBigStringException(this, resLen);
            StringBuilder sb;
            sb = new StringBuilder((int)resLen);
            // With an empty base resLen is 0, so a count above int.MaxValue is never cast.
            for (int i = 1, n = (int)BigInteger.Min(count, resLen); i <= n; i++)
                sb.Append(tBase);
            this.res = sb.ToString();
        }

        /// <summary>
        /// Applies f to each child and keeps this node when both results are the same objects,
        /// otherwise builds a new node around them; a result of the wrong type becomes null through
        /// the as casts.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            OptSExprBase newBase = f(Base) as OptSExprBase;
            OptNExprBase newPositive = f(Positive) as OptNExprBase;
            if (Base == newBase && Positive == newPositive)
                return this;
            else
            {
                OptSNMltExpr copy = new OptSNMltExpr();
                copy.Base = newBase;
                copy.Positive = newPositive;
                return copy;
            }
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
            return new OptSNMltExpr((OptSExprBase)Base.Copy(), (OptNExprBase)Positive.Copy());
        }

        /// <summary>
        /// Always false here, matching GetNegative, which returns an empty array, while GetPositive
        /// returns Base and Positive.
        /// </summary>
        public bool AnyNegative()
        {
            return false;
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
            return new OptExprBase[0];
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {

            #region Optimize Subs

            // The children are optimized first so the checks below see their folded forms, such as
            // literals.
            var optimized = (TransformAllSubExprs(new OptimizeContext(nvn, svn, ovn).OptimizeExpr) as OptSNMltExpr);

            #endregion

            #region Change Base If Merged MltExpr

            OptSNMltExpr flat;
            // For a base like (s*a)*b, the string factor becomes the new base and every other
            // factor joins one numeric product, giving s*(a*b); a second string factor throws, and
            // the fallback given to AsDefinitelyNumExpr throws the same exception.
            if (optimized.Base is IOptMltExpr baseMlt)
            {
                flat = new OptSNMltExpr();
                var newPositive = new OptNNMltExpr();
                foreach (OptExprBase factor in baseMlt.GetPositive())
                    if (factor is OptSExprBase)
                        if (flat.Base == null)
                            flat.Base = factor as OptSExprBase;
                        else
                            throw new CannotMltALotStringsException(null, new object[] { null, null });
                    else
                        newPositive.Positive.Add(OptExprBase.AsDefinitelyNumExpr(factor, () => throw new CannotMltALotStringsException(null, new object[] { null, null })));
                // A count that is itself a numeric product is spliced in with its Negative list
                // kept, so the result stays one flat product rather than a nested one.
                if (optimized.Positive is OptNNMltExpr countMlt)
                {
                    newPositive.Positive.AddRange(countMlt.Positive);
                    newPositive.Negative.AddRange(countMlt.Negative);
                }
                else
                    newPositive.Positive.Add(optimized.Positive);
                flat.Positive = newPositive;
            }
            else
                flat = optimized;

            #endregion

            #region Calc If Single Numbers
            // Both sides are constants, so the string is computed now with the same rounding and
            // limits as Calc, and the node becomes a string literal.
            if (flat.Base is IOptLiteralExpr && flat.Positive is IOptLiteralExpr)
            {
                string tBase;
                tBase = flat.Base.res;
                BigInteger count;
                {
                    double countDouble;
                    countDouble = flat.Positive.res;
                    if (double.IsNaN(countDouble) || double.IsInfinity(countDouble))
                        throw new CannotConvertToIntException(this, countDouble);
                    count = new BigInteger(countDouble + 0.5);
                }
                if (count < 0)
                    throw new CanNotMltNegStringException(this, count);
                BigInteger resLen;
                resLen = count * tBase.Length;
                if (resLen > int.MaxValue)
                    throw new TooBigStringException(this, resLen);
                StringBuilder sb;
                sb = new StringBuilder((int)resLen);
                for (int i = 1, n = (int)BigInteger.Min(count, resLen); i <= n; i++)
                    sb.Append(tBase);


                return new OptSLiteralExpr(sb.ToString());
            }

            // A literal count of exactly 1 leaves the base unchanged, so the base node itself is
            // returned.
            if (flat.Positive is IOptLiteralExpr && flat.Positive.res == 1)
            {
                return flat.Base;
            }
            #endregion

            else
            {
                return flat;
            }

        }

        public override void ClampLists()
        {
            Base.ClampLists();
            this.Positive.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            // Only valid where a string result is accepted; Base is then checked with CB_N false
            // and CB_S true and Positive with the reverse, matching the types of the two fields.
            if (CB_S == false)
                throw new ConflictingExprTypesException(null, null);
            Base.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, false, true, NumChecks, StrChecks);
            Positive.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false, NumChecks, StrChecks);
        }

        /// <summary>
        /// Structural equality: true only for another OptSNMltExpr whose Base and Positive each
        /// report IsSame.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            if (!(oe is OptSNMltExpr other))
                return false;
            return other.Base.IsSame(Base) && other.Positive.IsSame(Positive);
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new BaseAndPositiveCalcSequence();
            sequence.Repeat = this;
            return sequence;
        }

        /// <summary>
        /// Writes the ExprMlt and SN tags before the children; the BinaryReader constructor reads
        /// Base and then Positive, so the two orders must match.
        /// </summary>
        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprsTypes.ExprMlt);
            bw.Write((byte)OptExprMltOpTypes.SN);
            Base.Save(bw);
            this.Positive.Save(bw);
        }

        public OptSNMltExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            Base = (OptSExprBase)OptExprBase.Load(br, nv, sv, ov);
            this.Positive = (OptNExprBase)OptExprBase.Load(br, nv, sv, ov);
        }

        /// <summary>
        /// Prints as (base*count), always parenthesized so nesting stays unambiguous.
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("(");
            sb.Append(Base.ToString(nvn, svn, ovn));
            sb.Append("*");
            sb.Append(Positive.ToString(nvn, svn, ovn));
            sb.Append(")");
            return sb.ToString();
        }

        #endregion

        #region ItemsCount Methods

        /// <summary>
        /// Leaves Base and Positive null; Optimize uses it to build the flattened node field by
        /// field.
        /// </summary>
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
