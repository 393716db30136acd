/*
 * Represents a numeric product-and-quotient node: every Positive child multiplies the result and
 * every Negative child divides it. Optimize first rewrites the children through
 * TransformAllSubExprs. It then flattens nested products into one level, drops literal 1 factors
 * and folds literal factors into one constant. Save writes the node as a type tag, a 1 byte and
 * the two counted child lists, and the BinaryReader constructor reads the lists back in that
 * order.
 */
using System; //for IntPtr
using System.Runtime.InteropServices; //for StructLayout
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace ExprParser
{
    
    public sealed  class OptNNMltExpr: OptNExprBase, IOptMltExpr {
        public List<OptNExprBase> Positive ;
        public List<OptNExprBase> Negative ;
        public void InitLists()
        {Positive = new List<OptNExprBase>(); Negative = new List<OptNExprBase>();}
        
        /// <summary>
        /// Starts from 1 and applies the cached res of each child in list order, so empty lists
        /// give 1 and Positive [2,3] with Negative [4] gives 2*3/4 = 1.5.
        /// </summary>
        internal void Calc() {
            this.res = 1;
            for (var i = 0; i <= Positive.Count - 1; i++)
            {
                this.res = this.res * Positive[i].res; 
            }
            for (var i = 0; i <= Negative.Count - 1; i++)
            {
                this.res = this.res / Negative[i].res; 
            }
        }
        /// <summary>
        /// need_copy starts false, so this node itself is returned unless the tracker sets the flag
        /// while rewriting some child, in which case a new node wraps the rewritten lists.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f) {
            var transformer = new SubExprTransformer(f);
            var tracker = new CopyTracker();
            tracker.Transform = transformer;
            tracker.need_copy = false;
            List<OptNExprBase> newPositive = Positive.ConvertAll<OptNExprBase>(tracker.RewritePositive);
            List<OptNExprBase> newNegative = Negative.ConvertAll<OptNExprBase>(tracker.RewriteNegative);
            return tracker.need_copy ? new OptNNMltExpr(newPositive, newNegative) : this;
        }
        /// <summary>
        /// The lists passed in are stored as they are, not copied, so the caller and this node
        /// share them; the lists from InitLists are discarded.
        /// </summary>
        public OptNNMltExpr(List<OptNExprBase> Positive, List<OptNExprBase> Negative)
        {InitLists(); this.Positive = Positive; this.Negative = Negative;}
        /// <summary>
        /// Deep copy: each child is cloned through its own Copy, so the new node shares no child
        /// with this one.
        /// </summary>
        public override OptExprBase Copy() => new OptNNMltExpr(Positive.ConvertAll<OptNExprBase>(CopyPositiveItem), Negative.ConvertAll<OptNExprBase>(CopyNegativeItem));
        
        public bool AnyNegative() => Negative.Any();
        
        public IEnumerable<OptExprBase> GetPositive() => Positive.Select(a => a as OptExprBase);
        public IEnumerable<OptExprBase> GetNegative() => Negative.Select(a => a as OptExprBase);
        
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn) {
            var optimizer = new OptimizeVisitor(nvn, svn, ovn);
            var NNtree = TransformAllSubExprs(optimizer.OptimizeChild) as OptNNMltExpr; //Сначала оптимизируем всех детей
            OptNNMltExpr flat;
            
            // Flattening reaches one level: a child product's numerator keeps its side and its
            // denominator changes side, so a/(b/c) becomes Positive [a, c] and Negative [b].
            if (NNtree.Positive.Concat(NNtree.Negative).Any(a => a is IOptMltExpr)) { //Если хотя бы один из детей - мы должны разобрать его конструкцию (например, было a*((a*b)/c), стало a*(a*b/c), должно стать a(aB/C))
                flat = new OptNNMltExpr();
                foreach (var a in NNtree.Positive) 
                    if (a is IOptMltExpr mlt) {
                        flat.Positive.AddRange(mlt.GetPositive().Select(optimizer.AsNum));
                        flat.Negative.AddRange(mlt.GetNegative().Select(optimizer.AsNum));
                    }
                    else flat.Positive.Add(a);
                foreach (var a in NNtree.Negative) 
                    if (a is IOptMltExpr mlt) {
                        flat.Negative.AddRange(mlt.GetPositive().Select(optimizer.AsNum));
                        flat.Positive.AddRange(mlt.GetNegative().Select(optimizer.AsNum));
                    }
                    else flat.Negative.Add(a);
            }
            else flat = NNtree;
            // Literal 1 factors change nothing, so a*1/1 keeps only a.
            flat.Positive.RemoveAll(a => a is IOptLiteralExpr && a.res == 1);
            flat.Negative.RemoveAll(a => a is IOptLiteralExpr && a.res == 1);
            
            // A lone numerator factor with no divisor is returned unwrapped; if every factor was
            // removed, both counts are 0 and the all-literal branch below returns literal 1.
            if (flat.Positive.Count == 1 && flat.Negative.Count == 0) return flat.Positive[0];
            
            int posLiteralCount = flat.Positive.Count(a => a is IOptLiteralExpr),
                negLiteralCount = flat.Negative.Count(a => a is IOptLiteralExpr);
            
            if (posLiteralCount == flat.Positive.Count && negLiteralCount == flat.Negative.Count) { //if all children are literals
                var ret = new OptNLiteralExpr(1);
                foreach (var a in flat.Positive) ret.res = ret.res * a.res;
                foreach (var a in flat.Negative) ret.res = ret.res / a.res;
                return ret;
            }
            // At most one numerator literal and no divisor literal leaves nothing to fold, e.g.
            // a*2.
            if (posLiteralCount < 2 && negLiteralCount == 0) return flat;
            
            // Non-literal factors keep their order and all literals collapse into lit, which is
            // appended last: 2*a*3/4/b gives a*1.5/b, while 2*a/2 gives lit 1 and adds no literal.
            var folded = new OptNNMltExpr();
            var lit = 1.0;
            foreach (var a in flat.Positive) 
                if (a is IOptLiteralExpr) lit *= a.res; else folded.Positive.Add(a);
            foreach (var a in flat.Negative) {
                if (a is IOptLiteralExpr) lit /= a.res; else folded.Negative.Add(a);
            }
            if (lit != 1) folded.Positive.Add(new OptNLiteralExpr(lit));
            return folded;
        }

        /// <summary>
        /// Trims each list's capacity to its count throughout the subtree, e.g. after loading or
        /// optimizing.
        /// </summary>
        public override void ClampLists() {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive) a.ClampLists();
            foreach (var a in Negative) a.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks) {
            var context = new TypeDeductionContext(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks);
            // A product is always numeric, so a context that forbids a numeric result (CB_N false)
            // is rejected before any child is examined.
            if (!CB_N) throw new ConflictingExprTypesException(null, null);
            ExecuteOnEverySubExpr(context.DeduceSubExprTypes);
        }

        /// <summary>
        /// Children are compared pairwise in order, so a*b and b*a are not the same.
        /// </summary>
        public override bool IsSame(IOptExpr oe) => oe is OptNNMltExpr other 
            && other.Positive.Count == this.Positive.Count 
            && other.Negative.Count == this.Negative.Count
            && other.Positive.Zip(this.Positive, Tuple.Create).All(IsSamePositiveItem)
            && other.Negative.Zip(this.Negative, Tuple.Create).All(IsSameNegativeItem);

        public override IEnumerable<Action> GetCalc() {
            var sequence = new NExprCalcSequence();
            sequence.Product = this;
            return sequence;
        }
        
        /// <summary>
        /// Count-prefixed lists let the reader know how many children to load on each side.
        /// </summary>
        public override void Save(BinaryWriter bw) {
            bw.Write((byte) OptExprsTypes.ExprMlt);
            bw.Write((byte) 1);
            bw.Write(Positive.Count);
            foreach (var el in Positive) el.Save(bw);
            bw.Write(Negative.Count);
            foreach (var el in Negative) el.Save(bw);
        }
        
        /// <summary>
        /// Reading starts at the positive count, so the type byte and the 1 byte written by Save
        /// must already have been consumed; a count of 0 or less loads no children on that side.
        /// </summary>
        public OptNNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            for (int i = 1, count = br.ReadInt32(); i <= count; ++i) Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            for (int i = 1, count = br.ReadInt32(); i <= count; ++i) Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        
        }
        public override string ToString(string[] nvn, string[] svn, string[] ovn) {
            var sb = new StringBuilder();
            sb.Append("(");
            // An empty numerator prints as 1, so a node with only divisors prints as (1/c) and an
            // empty node prints as (1).
            if (Positive.Count != 0) { sb.Append(Positive[0].ToString(nvn, svn, ovn)); for (var i = 1; i <= Positive.Count - 1; i++) { sb.Append("*"); sb.Append(Positive[i].ToString(nvn, svn, ovn)); } } else sb.Append("1");
            for (var i = 0; i <= Negative.Count - 1; i++) { sb.Append("/"); sb.Append(Negative[i].ToString(nvn, svn, ovn)); }
            sb.Append(")");
            return sb.ToString();
        }
        
        /// <summary>
        /// Gives empty lists that Optimize fills while flattening and folding.
        /// </summary>
        protected internal OptNNMltExpr() {
            InitLists();
        }

        protected internal OptNExprBase CopyPositiveItem(OptNExprBase a) => (OptNExprBase)a.Copy();

        protected internal OptNExprBase CopyNegativeItem(OptNExprBase a) => (OptNExprBase)a.Copy();

        protected internal bool IsSamePositiveItem(Tuple<OptNExprBase, OptNExprBase> a) => a.Item1.IsSame(a.Item2);

        protected internal bool IsSameNegativeItem(Tuple<OptNExprBase, OptNExprBase> a) => a.Item1.IsSame(a.Item2);

        public void SetWrapper(OptExprWrapper wrapper) {((OptExprBase)(this)).SetWrapper(wrapper);}
    }
}
