/*
 * Wraps expression rewriting and optimization as reusable objects: ExprTransformer holds a
 * delegate, SubExprRewriter applies that delegate and notes any change, and ExprOptimizer forwards
 * its three variable-name tables to an expression's own Optimize.
 */
using System;

namespace ExprParser
{
	public class ExprTransformer
	{
		public System.Func<IOptExpr, IOptExpr> Transform;
		
		public ExprTransformer(System.Func<IOptExpr, IOptExpr> transform)
		{
			
			this.Transform = transform;
		}
		
		protected internal ExprTransformer()
  {
  }
	}
	
	public class SubExprRewriter
	{
		public ExprTransformer Transformer;
		public bool need_copy;
		
		public OptExprBase RewriteExpr(OptExprBase expr)
		{
			OptExprBase res;
			res = this.Transformer.Transform(expr) as OptExprBase;
			// This is a reference comparison, so need_copy becomes true once any call returns a
			// different object and is not reset here; it therefore reports whether any call in a
			// series changed something.
			if (expr != res)
				this.need_copy = true;
			return res;
		}
		
		public OptExprBase RewriteExprChecked(OptExprBase expr)
		{
			OptExprBase res;
			res = this.Transformer.Transform(expr) as OptExprBase;
			if (expr != res)
				this.need_copy = true;
			return res;
		}
	}
	
	public class ExprOptimizer
	{
		public string[] NumVarNames;
		public string[] StrVarNames;
		public string[] ObjVarNames;
		
		public ExprOptimizer(string[] _nvn, string[] _svn, string[] _ovn)
		{
			
			this.NumVarNames = _nvn;
			this.StrVarNames = _svn;
			this.ObjVarNames = _ovn;
		}
		
		public IOptExpr Optimize(IOptExpr expr)
		{
			return expr.Optimize(this.NumVarNames, this.StrVarNames, this.ObjVarNames);
		}
		
		protected internal ExprOptimizer()
  {
  }
	}
}
