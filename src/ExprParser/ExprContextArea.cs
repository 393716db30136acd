using System;
using System.Collections.Generic;

namespace ExprParser
{
	public abstract class ExprContextArea
	{
		public string debug_name = "";
		
		public abstract IList<ExprContextArea> GetSubAreas();
	}
	
	public interface IOptLiteralExpr : IOptExpr {}
	
	public interface IOptVarExpr : IOptExpr {}
	
	public interface IOptSimpleExpr : IOptExpr {}
	
	public delegate void CalcAction();
	
	/// <summary>
	/// ExtraInfo is never null after construction. A duplicate key in extra throws
	/// ArgumentException from Dictionary.Add.
	/// </summary>
	public abstract class InnerException : Exception
	{
		public object Sender;
		public Dictionary<string, object> ExtraInfo;
		
		public InnerException(object Sender, string text, params KeyValuePair<string, object>[] extra) : base($"Inner exception in [> {Sender} <]: " + text)
		{
			ExtraInfo = new Dictionary<string, object>();
			this.Sender = Sender;
			foreach (var kvp in extra)
				ExtraInfo.Add(kvp.Key, kvp.Value);
		}
		
		/// <summary>
		/// Sender stays null and the message is the default one of Exception.
		/// </summary>
		protected internal InnerException()
		{
			ExtraInfo = new Dictionary<string, object>();
		}
	}
	
	public abstract class ContextCreationException : InnerException
	{
		public ContextCreationException(object Sender, string text, params KeyValuePair<string, object>[] extra) : base(Sender, "ContextCreationException: " + text, extra)
		{
		}
	}
}

namespace ExprParser_implementation______
{
	public delegate void ActionDelegate();
	
	public delegate void OperatorApplier(ArithOp op);
}
