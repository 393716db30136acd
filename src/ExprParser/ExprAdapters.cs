using System;
using System.Collections;
using System.Collections.Generic;

namespace ExprParser
{
	// One-argument delegates over IOptExpr that carry the arguments of the pass they stand for, so
	// a pass can be handed to TransformAllSubExprs or ExecuteOnEverySubExpr.
	
	public class CallbackRunner
	{
		public Action<IOptExpr> Callback;
		
		public CallbackRunner(Action<IOptExpr> p)
		{
			this.Callback = p;
		}
		
		/// <summary>
		/// Returns the node itself, so the transform that calls it never rebuilds anything.
		/// </summary>
		public IOptExpr Invoke(IOptExpr a)
		{
			this.Callback(a);
			return a;
		}
	}
	
	public class VarFixer
	{
		public double[] sn;
		public string[] ss;
		public object[] so;
		public string[] nn, ns, no;
		
		public VarFixer(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
		{
			this.sn = sn; this.ss = ss; this.so = so;
			this.nn = nn; this.ns = ns; this.no = no;
		}
		
		public IOptExpr FixVarExprs(IOptExpr a) => a.FixVarExprs(sn, ss, so, nn, ns, no);
	}
	
	public class VarUnfixer
	{
		public string[] nn, ns, no;
		
		public VarUnfixer(string[] nn, string[] ns, string[] no)
		{
			this.nn = nn; this.ns = ns; this.no = no;
		}
		
		public IOptExpr UnFixVarExprs(IOptExpr a) => a.UnFixVarExprs(nn, ns, no);
	}
	
	public class FinalVarFixer : VarFixer
	{
		public FinalVarFixer(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) : base(sn, ss, so, nn, ns, no)
		{
		}
		
		public IOptExpr FinalFixVarExprs(IOptExpr a) => a.FinalFixVarExprs(sn, ss, so, nn, ns, no);
	}
	
	public class WrapperApplier
	{
		public OptExprWrapper wrapper;
		
		public WrapperApplier(OptExprWrapper wrapper)
		{
			this.wrapper = wrapper;
		}
		
		public void ApplyWrapper(IOptExpr a) => a.SetWrapper(wrapper);
	}
	
	public class VarReplacer
	{
		public string vn;
		public OptExprBase oe;
		
		public VarReplacer(string vn, OptExprBase oe)
		{
			this.vn = vn;
			this.oe = oe;
		}
		
		public IOptExpr ReplaceVar(IOptExpr a) => a.ReplaceVar(vn, oe);
	}
	
	/// <summary>
	/// For a node that takes numbers and strings alike: each child may be either.
	/// </summary>
	public class TypeDeducer : TypeDeductionContext
	{
		public TypeDeducer(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks) : base(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks)
		{
		}
		
		public void DeduseVars(IOptExpr a) => a.DeduseVarsTypes(anvn, ArrayStrVars, ArrayObjVars, GlobalNumVars, GlobalStrVars, GlobalObjVars, LocalNumVars, LocalStrVars, lovn, true, true, NumChecks, StrChecks);
	}
	
	public class SubExprTransformer : ExprTransformer
	{
		public SubExprTransformer(Func<IOptExpr, IOptExpr> f) : base(f)
		{
		}
	}
	
	/// <summary>
	/// Rewrites the factors of a numeric product and records in need_copy whether any changed.
	/// </summary>
	public class CopyTracker : SubExprRewriter
	{
		public SubExprTransformer oh { set => Transformer = value; }
		
		public OptNExprBase ok(OptNExprBase a) => RewriteExpr(a) as OptNExprBase;
		
		public OptNExprBase oj(OptNExprBase a) => RewriteExprChecked(a) as OptNExprBase;
	}
	
	/// <summary>
	/// os optimizes a child; the others take a factor of a nested numeric product, which is always
	/// numeric, into a numeric list.
	/// </summary>
	public class OptimizeVisitor : OptimizeContext
	{
		public OptimizeVisitor(string[] nvn, string[] svn, string[] ovn) : base(nvn, svn, ovn)
		{
		}
		
		public IOptExpr os(IOptExpr a) => OptimizeExpr(a);
		public OptNExprBase oq(OptExprBase a) => (OptNExprBase)a;
		public OptNExprBase op(OptExprBase a) => (OptNExprBase)a;
		public OptNExprBase oo(OptExprBase a) => (OptNExprBase)a;
		public OptNExprBase om(OptExprBase a) => (OptNExprBase)a;
	}
	
	/// <summary>
	/// Calc actions of a numeric product: every factor's and divisor's actions, then its Calc.
	/// </summary>
	public class NExprCalcSequence : IEnumerable<Action>
	{
		public OptNNMltExpr ug;
		
		public IEnumerator<Action> GetEnumerator()
		{
			foreach (var a in ug.Positive)
				foreach (var c in a.GetCalc())
					yield return c;
			foreach (var a in ug.Negative)
				foreach (var c in a.GetCalc())
					yield return c;
			yield return ug.Calc;
		}
		
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
	
	/// <summary>
	/// Calc actions of a string repeat: the base's actions, the count's, then its Calc.
	/// </summary>
	public class BaseAndPositiveCalcSequence : IEnumerable<Action>
	{
		public OptSNMltExpr tu;
		
		public IEnumerator<Action> GetEnumerator()
		{
			foreach (var c in tu.Base.GetCalc())
				yield return c;
			foreach (var c in tu.Positive.GetCalc())
				yield return c;
			yield return tu.Calc;
		}
		
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
