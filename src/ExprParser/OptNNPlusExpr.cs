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
    /// <summary>
    /// Numeric sum kept as two lists: the result is the sum of Positive minus the sum of Negative.
    /// </summary>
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
        /// Reads each operand's current res, so the operands must be evaluated before this runs.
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
            // Set when f returns a different instance for any operand; this is a reference
            // comparison.
            bool need_copy = false;
            var cl = new List<OptNExprBase>(this.Positive.ConvertAll<OptNExprBase>(a =>
            {
                OptNExprBase r = f(a as IOptExpr as OptExprBase) as OptNExprBase;
                if (a != r)
                    need_copy = true;
                return r;
            }));
            var cr = new List<OptNExprBase>(this.Negative.ConvertAll<OptNExprBase>(a =>
            {
                OptNExprBase r = f(a as IOptExpr as OptExprBase) as OptNExprBase;
                if (a != r)
                    need_copy = true;
                return r;
            }));
            // If every operand came back unchanged, this node is reused, not reallocated.
            if (need_copy)
            {
                var res = new OptNNPlusExpr();
                res.Positive = cl;
                res.Negative = cr;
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

        /// <summary>
        /// Operands are optimized first, so any nested sum is already flat and one level of merging
        /// is enough.
        /// </summary>
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            IOptExpr res;
            var newthis = TransformAllSubExprs(a => (a as IOptExpr).Optimize(nvn, svn, ovn)) as OptNNPlusExpr;
            OptNNPlusExpr x, y;
            int l, r;
            // Only OptNNPlusExpr operands are merged; any other sum node stays as a single
            // operand.
            if (newthis.Positive.Concat(newthis.Negative).Any(a => a is IOptPlusExpr))
            {
                x = new OptNNPlusExpr();
                foreach (var _t171 in newthis.Positive)
                {
                    if (_t171 is OptNNPlusExpr nested)
                    {
                        x.Positive.AddRange(nested.Positive);
                        x.Negative.AddRange(nested.Negative);
                    }
                    else
                    {
                        x.Positive.Add(_t171);
                    }
                }
                foreach (var _t172 in newthis.Negative)
                {
                    // A subtracted sum swaps signs: a-(b-c) gives Positive [a, c] and Negative
                    // [b].
                    if (_t172 is OptNNPlusExpr nested)
                    {
                        x.Negative.AddRange(nested.Positive);
                        x.Positive.AddRange(nested.Negative);
                    }
                    else
                    {
                        x.Negative.Add(_t172);
                    }
                }
            }
            else
            {
                x = newthis;
            }
            // Constant zeros add nothing, so they are dropped from both lists.
            x.Positive.RemoveAll(a => a is IOptLiteralExpr && a.res == 0.0);
            x.Negative.RemoveAll(a => a is IOptLiteralExpr && a.res == 0.0);
            // A lone positive operand stands for the whole sum.
            if (x.Positive.Count == 1 && x.Negative.Count == 0)
            {
                res = x.Positive[0];
            }
            else
            {
                l = x.Positive.Count(a => a is IOptLiteralExpr);
                r = x.Negative.Count(a => a is IOptLiteralExpr);
                // Every operand is a constant, so the sum folds to one literal: 2+3-1 gives 4.
                // With both lists empty the literal holds the starting value of a new literal.
                if (l == x.Positive.Count && r == x.Negative.Count)
                {
                    var t = new OptNLiteralExpr();
                    foreach (var _t173 in x.Positive)
                        t.res += _t173.res;
                    foreach (var _t174 in x.Negative)
                        t.res -= _t174.res;
                    res = t;
                }
                else
                {
                    // At most one positive constant and none subtracted leaves nothing to fold.
                    if (l < 2 && r == 0)
                    {
                        res = x;
                    }
                    else
                    {
                        // Constants are gathered into one literal appended to Positive: x+2-5+y-z
                        // gives Positive [x, y, -3] and Negative [z].
                        y = new OptNNPlusExpr();
                        var c = 0.0;
                        foreach (var _t175 in x.Positive)
                        {
                            if (_t175 is IOptLiteralExpr)
                            {
                                c += _t175.res;
                            }
                            else
                            {
                                y.Positive.Add(_t175);
                            }
                        }
                        foreach (var _t176 in x.Negative)
                        {
                            if (_t176 is IOptLiteralExpr)
                            {
                                c -= _t176.res;
                            }
                            else
                            {
                                y.Negative.Add(_t176);
                            }
                        }
                        // A net constant of zero is left out.
                        if (c != 0.0)
                            y.Positive.Add(new OptNLiteralExpr(c));
                        res = y;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Trims spare list capacity to the item count, for this node and every operand below it.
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
            // A sum yields a number, so a context that does not accept a number is a type
            // conflict.
            if (!CB_N)
                throw new ConflictingExprTypesException(null, null);
            // Every operand must itself be numeric, so children get number allowed and text
            // disallowed.
            this.ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false, NumChecks, StrChecks));
        }

        /// <summary>
        /// Compares operands pairwise in order, so a+b and b+a are not the same.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            bool res = false;
            if (!(oe is OptNNPlusExpr t))
            {
            }
            else if (t.Positive.Count != Positive.Count)
            {
            }
            else if (t.Negative.Count != Negative.Count)
            {
            }
            else
            {
                res = t.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2)) && t.Negative.ZipTuple(Negative).All(a => a.Item1.IsSame(a.Item2));
            }
            return res;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return LazyMake(() => this.Calc());
        }

        /// <summary>
        /// Layout: marker and plus opcode bytes, then an int32 count and items for Positive, then
        /// the same for Negative.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)BinOpcodes.OptimizibleExpr);
            bw.Write((byte)OptOpcodes.PlusExpr);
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
        /// Reads counts and items in the order Save writes them; the two leading opcode bytes are
        /// not read here.
        /// </summary>
        public OptNNPlusExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            var l = br.ReadInt32();
            for (int i = 1; i <= l; i++)
                this.Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            l = br.ReadInt32();
            for (int i = 1; i <= l; i++)
                this.Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        /// <summary>
        /// Prints as (a+b-c). With no positives it starts with a minus, as (-c), and an empty sum
        /// prints ().
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var str = "";
            var sb = new StringBuilder();
            sb.Append("(");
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
            str = sb.ToString();
            return str;
        }
    }
}
