using System;
using System.Collections;
using System.Collections.Generic;

namespace ExprParser
{
	// One-argument delegates over IOptExpr that carry the arguments of the pass they stand for, so
	// a pass can be handed to TransformAllSubExprs or ExecuteOnEverySubExpr.
	
	public class CallbackRunner
	{
		/// <summary>
		/// Public and writable, so it can be swapped after construction; Invoke calls whichever
		/// delegate is set at that moment.
		/// </summary>
		public Action<IOptExpr> Callback;
		
		public CallbackRunner(Action<IOptExpr> callback)
		{
			this.Callback = callback;
		}
		
		/// <summary>
		/// Returns the node itself, so the transform that calls it never rebuilds anything.
		/// </summary>
		public IOptExpr Invoke(IOptExpr expr)
		{
			this.Callback(expr);
			return expr;
		}
	}
	
	/// <summary>
	/// Holds the six arrays of one fixing pass so FixVarExprs can be handed over as a
	/// Func&lt;IOptExpr, IOptExpr&gt;. The fields hold the arrays by reference, so changes to them
	/// show in later calls.
	/// </summary>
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
		
		public IOptExpr FixVarExprs(IOptExpr expr) => expr.FixVarExprs(sn, ss, so, nn, ns, no);
	}
	
	/// <summary>
	/// Unfixing needs only the name arrays, because no values are written back.
	/// </summary>
	public class VarUnfixer
	{
		public string[] nn, ns, no;
		
		public VarUnfixer(string[] nn, string[] ns, string[] no)
		{
			this.nn = nn; this.ns = ns; this.no = no;
		}
		
		public IOptExpr UnFixVarExprs(IOptExpr expr) => expr.UnFixVarExprs(nn, ns, no);
	}
	
	/// <summary>
	/// Shares VarFixer's fields; only the method it forwards to differs.
	/// </summary>
	public class FinalVarFixer : VarFixer
	{
		public FinalVarFixer(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) : base(sn, ss, so, nn, ns, no)
		{
		}
		
		public IOptExpr FinalFixVarExprs(IOptExpr expr) => expr.FinalFixVarExprs(sn, ss, so, nn, ns, no);
	}
	
	/// <summary>
	/// It returns void because it is used through ExecuteOnEverySubExpr. Every visited node gets
	/// the same wrapper instance.
	/// </summary>
	public class WrapperApplier
	{
		public OptExprWrapper wrapper;
		
		public WrapperApplier(OptExprWrapper wrapper)
		{
			this.wrapper = wrapper;
		}
		
		public void ApplyWrapper(IOptExpr expr) => expr.SetWrapper(wrapper);
	}
	
	/// <summary>
	/// The same oe reference is passed to the ReplaceVar of every sub-expression.
	/// </summary>
	public class VarReplacer
	{
		public string vn;
		public OptExprBase oe;
		
		public VarReplacer(string vn, OptExprBase oe)
		{
			this.vn = vn;
			this.oe = oe;
		}
		
		public IOptExpr ReplaceVar(IOptExpr expr) => expr.ReplaceVar(vn, oe);
	}
	
	/// <summary>
	/// For a node that takes numbers and strings alike: each child may be either.
	/// </summary>
	public class TypeDeducer : TypeDeductionContext
	{
		public TypeDeducer(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks) : base(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks)
		{
		}
		
		public void DeduseVars(IOptExpr expr) => expr.DeduseVarsTypes(anvn, ArrayStrVars, ArrayObjVars, GlobalNumVars, GlobalStrVars, GlobalObjVars, LocalNumVars, LocalStrVars, lovn, true, true, NumChecks, StrChecks);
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
		/// <summary>
		/// Write-only. It sets the inherited Transformer and offers no way to read it back.
		/// </summary>
		public SubExprTransformer Transform { set => Transformer = value; }
		
		public OptNExprBase RewritePositive(OptNExprBase expr) => RewriteExpr(expr) as OptNExprBase;
		
		/// <summary>
		/// Both rewrites cast with "as". A rewrite that yields a node that is not numeric comes
		/// back as null, not as an exception.
		/// </summary>
		public OptNExprBase RewriteNegative(OptNExprBase expr) => RewriteExprChecked(expr) as OptNExprBase;
	}
	
	/// <summary>
	/// OptimizeChild optimizes a child; AsNum takes a factor of a nested numeric product, which is
	/// always numeric, into a numeric list.
	/// </summary>
	public class OptimizeVisitor : OptimizeContext
	{
		public OptimizeVisitor(string[] nvn, string[] svn, string[] ovn) : base(nvn, svn, ovn)
		{
		}
		
		public IOptExpr OptimizeChild(IOptExpr expr) => OptimizeExpr(expr);
		/// <summary>
		/// A direct cast, so a node that is not numeric throws InvalidCastException here.
		/// </summary>
		public OptNExprBase AsNum(OptExprBase expr) => (OptNExprBase)expr;
	}
	
	/// <summary>
	/// Calc actions of a numeric product: every factor's and divisor's actions, then its Calc.
	/// </summary>
	public class NExprCalcSequence : IEnumerable<Action>
	{
		/// <summary>
		/// Must be set before enumeration. The iterator reads it only at the first MoveNext, so a
		/// null Product fails there.
		/// </summary>
		public OptNNMltExpr Product;
		
		public IEnumerator<Action> GetEnumerator()
		{
			foreach (var factor in Product.Positive)
				foreach (var c in factor.GetCalc())
					yield return c;
			foreach (var divisor in Product.Negative)
				foreach (var c in divisor.GetCalc())
					yield return c;
			// Children's actions come first, so their results are ready when the product's own
			// Calc runs.
			yield return Product.Calc;
		}
		
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
	
	/// <summary>
	/// Calc actions of a string repeat: the base's actions, the count's, then its Calc.
	/// </summary>
	public class BaseAndPositiveCalcSequence : IEnumerable<Action>
	{
		/// <summary>
		/// Like Product above, this is read only when enumeration starts.
		/// </summary>
		public OptSNMltExpr Repeat;
		
		public IEnumerator<Action> GetEnumerator()
		{
			foreach (var c in Repeat.Base.GetCalc())
				yield return c;
			foreach (var c in Repeat.Positive.GetCalc())
				yield return c;
			yield return Repeat.Calc;
		}
		
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
