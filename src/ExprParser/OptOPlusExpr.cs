using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ExprParser
{
    /// <summary>
    /// Sum of operands of any type, (a+b-c). At run time a string among the results makes it the
    /// concatenation of the added operands; otherwise the operands add as numbers.
    /// </summary>
    public sealed class OptOPlusExpr : OptOExprBase, IOptPlusExpr
    {
        /// <summary>
        /// Positive and Negative must not be null once constructed. Every method here enumerates
        /// both without a null check.
        /// </summary>
        public List<OptExprBase> Positive;
        public List<OptExprBase> Negative;

        public void InitLists()
        {
            Positive = new List<OptExprBase>();
            Negative = new List<OptExprBase>();
        }

        internal void Calc()
        {
            // Calc only reads operand results and never computes them, so operands must be
            // evaluated first. A string among the Negative operands also selects this branch.
            if (Positive.Concat(Negative).Any(a => a.GetRes() is string))
            {
                // Nothing can be subtracted from a string, nor a string from anything. A null
                // operand adds nothing to the text.
                if (Negative.Count != 0)
                    throw new CannotSubStringExprException(this);
                var sb = new StringBuilder();
                foreach (var item in Positive)
                    sb.Append(ObjToStr(item.GetRes()));
                res = sb.ToString();
                return;
            }
            // Numbers only: a null operand counts as 0.
            double resd = 0;
            // Positive {3, null} and Negative {1} give 3 + 0 - 1 = 2.
            foreach (var item in Positive)
                resd += ObjToNumUnsafe(item.GetRes());
            foreach (var item in Negative)
                resd -= ObjToNumUnsafe(item.GetRes());
            res = resd;
        }

        /// <summary>
        /// Returns this when f leaves every operand reference unchanged.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // The local function sets need_copy as a side effect. Both lists are converted before
            // it is tested, so a change in either list causes a copy.
            bool need_copy = false;
            OptExprBase convert(OptExprBase a)
            {
                // A result that is null or not an OptExprBase fails the pattern and throws.
                if (!(f(a) is OptExprBase res))
                    throw new ArgumentException();
                // This is a reference comparison, so an equal but new node still forces a copy.
                if (a != res)
                    need_copy = true;
                return res;
            }

            var newPositive = Positive.ConvertAll(convert);
            var newNegative = Negative.ConvertAll(convert);
            if (need_copy)
                return new OptOPlusExpr { Positive = newPositive, Negative = newNegative };
            else
                return this;
        }

        public OptOPlusExpr(List<OptExprBase> Positive, List<OptExprBase> Negative)
        {
            InitLists();
            // The caller's lists are kept by reference, so later changes to them show in this
            // node.
            this.Positive = Positive;
            this.Negative = Negative;
        }

        public override OptExprBase Copy()
        {
            // Unlike TransformAllSubExprs, Copy duplicates every operand and shares none.
            return new OptOPlusExpr(Positive.ConvertAll(a => a.Copy()), Negative.ConvertAll(a => a.Copy()));
        }

        public IEnumerable<OptExprBase> GetPositive()
        {
            // The live list is returned, not a snapshot.
            return Positive;
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative;
        }

        /// <summary>
        /// A string operand turns the sum into a concatenation (OptSSPlusExpr), numbers only into a
        /// numeric sum (OptNNPlusExpr). With operands of unknown type it stays as it is, since
        /// folding its literals would change what a string at run time gives.
        /// </summary>
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            IOptExpr result;
            IOptExpr Optimize(IOptExpr a) => a.Optimize(nvn, svn, ovn);

            // Operands are optimized first, so their resulting static types decide which branch
            // below applies.
            var optimized = TransformAllSubExprs(Optimize) as OptOPlusExpr;
            var concat = optimized.Positive.Concat(optimized.Negative);
            if (concat.Any(a => a is OptSExprBase))
            {
                // This check runs at optimization time. A string-typed operand together with any
                // subtraction fails before any run.
                if (optimized.Negative.Count != 0)
                    throw new CannotSubStringExprException(this);
                var strPlus = new OptSSPlusExpr();
                // Negative is empty at this point, so only Positive carries over.
                strPlus.Positive.AddRange(optimized.Positive.Select(AsStrExpr));
                // The new node is optimized again so that its own literal merging applies.
                result = strPlus.Optimize(nvn, svn, ovn);
            }
            else if (concat.All(a => a is OptNExprBase || a is OptNullLiteralExpr))
            {
                // A null literal counts as numeric here, matching Calc, where null adds 0.
                var numPlus = new OptNNPlusExpr();
                numPlus.Positive = optimized.Positive.ConvertAll(a => AsDefinitelyNumExpr(a, null));
                numPlus.Negative = optimized.Negative.ConvertAll(a => AsDefinitelyNumExpr(a, null));
                result = numPlus.Optimize(nvn, svn, ovn);
            }
            else
                result = optimized;
            return result;
        }

        public override void ClampLists()
        {
            // Spare capacity is dropped. A later Add grows the list again.
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var item in Positive)
                item.ClampLists();
            foreach (var item in Negative)
                item.ClampLists();
        }

        /// <summary>
        /// Compares operands pairwise in order, so a+b and b+a are not the same.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptOPlusExpr;
            if (other == null || other.Positive.Count != Positive.Count || other.Negative.Count != Negative.Count)
                return false;
            // Zip stops at the shorter list, so the count check above is what makes every operand
            // take part.
            return other.Positive.Zip(Positive, Tuple.Create).All(a => a.Item1.IsSame(a.Item2)) &&
                other.Negative.Zip(Negative, Tuple.Create).All(a => a.Item1.IsSame(a.Item2));
        }

        public override IEnumerable<Action> GetCalc()
        {
            return LazyMake(Calc);
        }

        /// <summary>
        /// Layout: tag bytes 2 and 4, then count and items for Positive, then for Negative.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            // The loader dispatches on these two bytes. The reading constructor starts at the
            // Positive count.
            bw.Write((byte)2);
            bw.Write((byte)4);
            bw.Write(Positive.Count);
            foreach (var item in Positive)
                item.Save(bw);
            bw.Write(Negative.Count);
            foreach (var item in Negative)
                item.Save(bw);
        }

        public OptOPlusExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            int count = br.ReadInt32();
            // Operands are read in the order Save wrote them, Positive then Negative. A count of
            // zero or less reads nothing.
            for (int i = 1; i <= count; i++)
                Positive.Add(OptExprBase.Load(br, nv, sv, ov));
            count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
                Negative.Add(OptExprBase.Load(br, nv, sv, ov));
        }

        public override String ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            for (int i = 0; i <= Positive.Count - 1; i++)
            {
                // Positive {a, b} with Negative {c} prints (a+b-c). With Positive empty and
                // Negative {c} it prints (-c).
                if (i != 0)
                    sb.Append("+");
                sb.Append(Positive[i].ToString(nvn, svn, ovn));
            }
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                sb.Append("-");
                sb.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            sb.Append(")");
            return sb.ToString();
        }

        protected internal OptOPlusExpr()
        {
            InitLists();
        }
    }
}
