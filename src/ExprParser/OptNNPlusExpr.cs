/*
 * Numeric sum node that keeps its added terms in Positive and its subtracted terms in Negative.
 * Calc computes the value from the children's current res values. Optimize first optimizes every
 * child through TransformAllSubExprs. It then splices nested sums into this one, drops zero
 * literals and folds the remaining literals into one constant. Save writes the opcode bytes, then
 * each list as a count followed by its children, and the BinaryReader constructor reads the two
 * counted lists back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ScriptParser;
using PABCSystem;
using System.IO;
using System.Runtime.CompilerServices;

namespace ExprParser
{
    public sealed class OptNNPlusExpr : OptNExprBase, IOptPlusExpr
    {
        public List<OptNExprBase> Positive = new List<OptNExprBase>();
        public List<OptNExprBase> Negative = new List<OptNExprBase>();

        public OptNNPlusExpr(List<OptNExprBase> Positive, List<OptNExprBase> Negative)
        {
            this.Positive = Positive;
            this.Negative = Negative;
        }

        protected internal OptNNPlusExpr()
        {
        }

        /// <summary>
        /// Reads each child's res as it stands, so every child's value must already be up to date
        /// before this runs.
        /// </summary>
        public void Calc()
        {
            res = 0.0;
            for (int i = 0; i <= Positive.Count - 1; i++)
            {
                res += Positive[i].res;
            }
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                res -= Negative[i].res;
            }
        }

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // Set when f returns a different instance for any child, in either list.
            bool need_copy = false;
            var newPositive = new List<OptNExprBase>(this.Positive.ConvertAll<OptNExprBase>(a =>
            {
                OptNExprBase converted = f(a) as OptNExprBase;
                if (a != converted)
                    need_copy = true;
                return converted;
            }));
            var newNegative = new List<OptNExprBase>(this.Negative.ConvertAll<OptNExprBase>(a =>
            {
                OptNExprBase converted = f(a) as OptNExprBase;
                if (a != converted)
                    need_copy = true;
                return converted;
            }));
            // When nothing changed, the same instance is returned, so a caller can tell whether
            // anything was rewritten by comparing references.
            if (need_copy)
            {
                var res = new OptNNPlusExpr();
                res.Positive = newPositive;
                res.Negative = newNegative;
                return res;
            }
            else
            {
                return this;
            }
        }

        public override OptExprBase Copy() => new OptNNPlusExpr(this.Positive.ConvertAll(a => (OptNExprBase)a.Copy()), this.Negative.ConvertAll(a => (OptNExprBase)a.Copy()));

        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive.Cast<OptExprBase>();
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative.Cast<OptExprBase>();
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            IOptExpr res;
            var newthis = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptNNPlusExpr;
            OptNNPlusExpr flat, folded;
            int posLiterals, negLiterals;
            // Only nested OptNNPlusExpr nodes are spliced in; any other IOptPlusExpr child is kept
            // as a single term.
            if (newthis.Positive.Concat(newthis.Negative).Any(a => a is IOptPlusExpr))
            {
                flat = new OptNNPlusExpr();
                foreach (var item in newthis.Positive)
                {
                    if (item is OptNNPlusExpr nested)
                    {
                        flat.Positive.AddRange(nested.Positive);
                        flat.Negative.AddRange(nested.Negative);
                    }
                    else
                    {
                        flat.Positive.Add(item);
                    }
                }
                foreach (var item in newthis.Negative)
                {
                    // Subtracting a nested sum flips its signs: a - (b - c) becomes Positive [a,
                    // c], Negative [b].
                    if (item is OptNNPlusExpr nested)
                    {
                        flat.Negative.AddRange(nested.Positive);
                        flat.Positive.AddRange(nested.Negative);
                    }
                    else
                    {
                        flat.Negative.Add(item);
                    }
                }
            }
            else
            {
                flat = newthis;
            }
            // Zero literals add nothing, so they are dropped from both lists. If every term was
            // zero, both lists end up empty and the literal branch below yields a constant sum.
            flat.Positive.RemoveAll(a => a is IOptLiteralExpr && a.res == 0.0);
            flat.Negative.RemoveAll(a => a is IOptLiteralExpr && a.res == 0.0);
            // A lone added term needs no sum node and is returned as is.
            if (flat.Positive.Count == 1 && flat.Negative.Count == 0)
            {
                res = flat.Positive[0];
            }
            else
            {
                posLiterals = flat.Positive.Count(a => a is IOptLiteralExpr);
                negLiterals = flat.Negative.Count(a => a is IOptLiteralExpr);
                // With no variable terms left, the whole sum folds to one literal: 2 + 3 - 1 gives
                // 4.
                if (posLiterals == flat.Positive.Count && negLiterals == flat.Negative.Count)
                {
                    var sum = new OptNLiteralExpr();
                    foreach (var item in flat.Positive)
                        sum.res += item.res;
                    foreach (var item in flat.Negative)
                        sum.res -= item.res;
                    res = sum;
                }
                else
                {
                    // At most one positive literal and no negative ones leaves nothing to fold, so
                    // the flattened node is kept.
                    if (posLiterals < 2 && negLiterals == 0)
                    {
                        res = flat;
                    }
                    else
                    {
                        // Mixed case: variable terms keep their order and all literals merge into
                        // one trailing constant, so x + 2 + 3 - 1 becomes x + 4.
                        folded = new OptNNPlusExpr();
                        var constant = 0.0;
                        foreach (var item in flat.Positive)
                        {
                            if (item is IOptLiteralExpr)
                            {
                                constant += item.res;
                            }
                            else
                            {
                                folded.Positive.Add(item);
                            }
                        }
                        foreach (var item in flat.Negative)
                        {
                            if (item is IOptLiteralExpr)
                            {
                                constant -= item.res;
                            }
                            else
                            {
                                folded.Negative.Add(item);
                            }
                        }
                        // A constant that sums to zero is left out instead of being added as a
                        // zero literal.
                        if (constant != 0.0)
                            folded.Positive.Add(new OptNLiteralExpr(constant));
                        res = folded;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Trims each list's capacity to its count, then does the same recursively in every child.
        /// </summary>
        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var el in Positive)
            {
                el.ClampLists();
            }
            foreach (var el in Negative)
            {
                el.ClampLists();
            }
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            // A sum is always numeric, so a context that rules out numbers raises
            // ConflictingExprTypesException.
            if (!CB_N)
                throw new ConflictingExprTypesException(null, null);
            // Each child is checked in a context that allows only numbers (CB_N true, CB_S false).
            this.ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false, NumChecks, StrChecks));
        }

        public override bool IsSame(IOptExpr oe)
        {
            bool res = false;
            if (!(oe is OptNNPlusExpr other))
            {
            }
            else if (other.Positive.Count != Positive.Count)
            {
            }
            else if (other.Negative.Count != Negative.Count)
            {
            }
            else
            {
                // The comparison goes pairwise in list order, so a+b does not match b+a even
                // though the sums are equal.
                res = other.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2)) && other.Negative.ZipTuple(Negative).All(a => a.Item1.IsSame(a.Item2));
            }
            return res;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return LazyMake(() => this.Calc());
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)BinOpcodes.OptimizibleExpr);
            bw.Write((byte)OptOpcodes.PlusExpr);
            // Each list is written as an Int32 count followed by that many serialized children,
            // Positive first.
            bw.Write(Positive.Count);
            foreach (var el in this.Positive)
            {
                el.Save(bw);
            }
            bw.Write(Negative.Count);
            foreach (var el in this.Negative)
            {
                el.Save(bw);
            }
        }

        /// <summary>
        /// Reads from the Positive count onward, mirroring Save. Each child is loaded through
        /// OptExprBase.Load and cast to OptNExprBase.
        /// </summary>
        public OptNNPlusExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            var count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
                this.Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
                this.Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            // Positive terms are joined with "+" and each negative term gets a leading "-":
            // Positive [a, b], Negative [c] renders as (a+b-c), and an empty Positive list gives
            // (-c).
            if (Positive.Count > 0)
            {
                sb.Append(Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1; i <= Positive.Count - 1; i++)
                {
                    sb.Append("+");
                    sb.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                sb.Append("-");
                sb.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            sb.Append(")");
            return sb.ToString();
        }
    }
}
