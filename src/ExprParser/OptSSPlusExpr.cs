using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ExprParser
{
    /// <summary>
    /// Concatenation of string operands, (a+b). Nothing is ever subtracted, so it has no negative
    /// part.
    /// </summary>
    public sealed class OptSSPlusExpr : OptSExprBase, IOptPlusExpr
    {
        /// <summary>
        /// The constructor that takes a list replaces this initial list with its argument.
        /// </summary>
        public List<OptSExprBase> Positive = new List<OptSExprBase>();

        public OptSSPlusExpr(List<OptSExprBase> Positive)
        {
            // The list is kept by reference, not copied.
            this.Positive = Positive;
        }

        protected internal OptSSPlusExpr()
        {
        }

        /// <summary>
        /// Reads each operand's current res, so the operands must be evaluated before this runs.
        /// </summary>
        public void Calc()
        {
            var sb = new StringBuilder();
            foreach (var el in Positive)
                sb.Append(el.res);
            res = sb.ToString();
        }

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            bool need_copy = false;
            var newPositive = Positive.ConvertAll(a =>
            {
                OptSExprBase converted = f(a) as OptSExprBase;
                if (a != converted)
                    need_copy = true;
                return converted;
            });
            if (need_copy)
                return new OptSSPlusExpr(newPositive);
            else
                return this;
        }

        public override OptExprBase Copy() => new OptSSPlusExpr(Positive.ConvertAll(a => (OptSExprBase)a.Copy()));

        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive.Cast<OptExprBase>();
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            // This is always empty, matching the absence of a negative part.
            return new OptExprBase[0];
        }

        /// <summary>
        /// Nested concatenations are spliced in, empty literals dropped and adjacent literals
        /// merged: "a"+"b"+s+""+"c" gives ("ab"+s+"c").
        /// </summary>
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var newthis = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptSSPlusExpr;
            var merged = new OptSSPlusExpr();
            // Each operand was optimized before this point, so a nested concatenation is already
            // flat and one level of splicing is enough.
            foreach (var el in newthis.Positive.SelectMany(a => a is OptSSPlusExpr nested ? nested.Positive : new List<OptSExprBase> { a }))
            {
                if (!(el is OptSLiteralExpr lit))
                    merged.Positive.Add(el);
                else if (lit.res == "")
                {
                }
                else if (merged.Positive.Count != 0 && merged.Positive[merged.Positive.Count - 1] is OptSLiteralExpr prev)
                    merged.Positive[merged.Positive.Count - 1] = new OptSLiteralExpr(prev.res + lit.res);
                else
                    merged.Positive.Add(el);
            }
            if (merged.Positive.Count == 0)
                return new OptSLiteralExpr("");
            // A single remaining operand replaces the node, so callers may get any OptSExprBase
            // back rather than an OptSSPlusExpr.
            if (merged.Positive.Count == 1)
                return merged.Positive[0];
            return merged;
        }

        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            foreach (var el in Positive)
                el.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            // A concatenation yields a string, and so does each of its operands.
            if (!CB_S)
                throw new ConflictingExprTypesException(null, null);
            // Each operand is checked with a string required and a number refused.
            this.ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, false, true, NumChecks, StrChecks));
        }

        /// <summary>
        /// Compares operands pairwise in order.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            return oe is OptSSPlusExpr other && other.Positive.Count == Positive.Count && other.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2));
        }

        public override IEnumerable<Action> GetCalc()
        {
            return LazyMake(() => this.Calc());
        }

        /// <summary>
        /// Layout: tag bytes 2 and 2, then an int32 count and the operands.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            bw.Write((byte)2);
            bw.Write(Positive.Count);
            foreach (var el in Positive)
                el.Save(bw);
        }

        public OptSSPlusExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            // The loader has already consumed the two tag bytes. The cast throws if a loaded
            // operand is not string-typed.
            var count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
                Positive.Add((OptSExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return "(" + Positive.Select(a => a.ToString(nvn, svn, ovn)).JoinIntoString("+") + ")";
        }
    }
}
