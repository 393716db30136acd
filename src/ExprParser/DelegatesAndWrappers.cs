using System;

namespace ExprParser
{
	public class ExprTransformer
	{
		public System.Func<IOptExpr, IOptExpr> Transform;
		
		public ExprTransformer(System.Func<IOptExpr, IOptExpr> _f)
		{
			
			this.Transform = _f;
		}
		
		protected internal ExprTransformer()
  {
  }
	}
	
	public class SubExprRewriter
	{
		public ExprTransformer Transformer;
		public bool need_copy;
		
		public OptExprBase RewriteExpr(OptExprBase a)
		{
			OptExprBase res;
			OptExprBase tmp;
			tmp = a;
			// A result that is not an OptExprBase turns into null here.
			res = this.Transformer.Transform(tmp) as OptExprBase;
			// Any change by reference marks need_copy, so the parent knows it must be rebuilt
			// instead of reused.
			if (tmp != res)
				this.need_copy = true;
			return res;
		}
		
		public OptExprBase RewriteExprChecked(OptExprBase a)
		{
			OptExprBase res;
			OptExprBase tmp;
			tmp = a;
			res = this.Transformer.Transform(tmp) as OptExprBase;
			if (tmp != res)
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
		
		public IOptExpr Optimize(IOptExpr a)
		{
			IOptExpr res;
			IOptExpr tmp;
			tmp = a;
			// Each call optimizes the given node with the stored variable name lists.
			res = tmp.Optimize(this.NumVarNames, this.StrVarNames, this.ObjVarNames);
			return res;
		}
		
		protected internal ExprOptimizer()
  {
  }
	}
}
