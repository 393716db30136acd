using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using PABCSystem_implementation______;

namespace ExprParser
{
	/// <summary>
	/// Thrown from the SimpleExprContextArea constructor when end &lt; start.
	/// </summary>
	public class UnexpectedExprContextDataException : ContextCreationException
	{
		public UnexpectedExprContextDataException(object Sender) : base(Sender, "an area ends before it starts")
		{
		}
	}
	
	public abstract class ExprParsingException : Exception
	{
		public object Sender;
		public Dictionary<string, object> ExtraInfo;
		
		/// <summary>
		/// Sender goes into the message, and each extra pair is added to ExtraInfo. A duplicate key
		/// throws ArgumentException from the dictionary.
		/// </summary>
		public ExprParsingException(object Sender, string text, params KeyValuePair<string, object>[] extra) : base($"Error parsing [> {Sender} <]: " + text)
		{
			ExtraInfo = new Dictionary<string, object>();
			this.Sender = Sender;
			foreach (var kvp in extra)
				ExtraInfo.Add(kvp.Key, kvp.Value);
		}
		
		/// <summary>
		/// For subclasses without their own message: Sender is null and ExtraInfo is empty but not
		/// null.
		/// </summary>
		protected internal ExprParsingException()
		{
			ExtraInfo = new Dictionary<string, object>();
		}
	}
	public class CorrespondingCharNotFoundException : ExprParsingException
	{
		/// <summary>
		/// The whole expression text becomes Sender, so the message shows it next to the position.
		/// </summary>
		public CorrespondingCharNotFoundException(string text, char ch, int from) : base(text, $"no closing '{ch}' found from position {from}")
		{
		}
	}
	public class InvalidCharException : ExprParsingException
	{
		public InvalidCharException(string text, int pos) : base(text, $"invalid character at position {pos}")
		{
		}
	}
	public class ExtraCharsException : ExprParsingException
	{
		public ExtraCharsException(string text, int start, int p1, int p2) : base(text, $"extra characters after a closing quote or bracket in the operand at position {start}")
		{
		}
	}
	public class EmptyExprException : ExprParsingException
	{
		public EmptyExprException(string text, int pos) : base(text, $"empty expression at position {pos}")
		{
		}
	}
	public class CanNotParseException : ExprParsingException
	{
		public CanNotParseException(string text) : base(text, "cannot parse this operand")
		{
		}
	}
	public class InvalidUseOfStrCut : ExprParsingException
	{
		public InvalidUseOfStrCut(string text) : base(text, "a cut must be written as [a..b]")
		{
		}
	}
	/// <summary>
	/// Here the variable name, not the expression text, is the Sender.
	/// </summary>
	public class InvalidVarException : ExprParsingException
	{
		public InvalidVarException(string name, string text) : base(name, text)
		{
		}
	}
	public class ReadingOutOfRangeException : ExprParsingException
	{
		public ReadingOutOfRangeException(string text, int pos) : base(text, $"reading past the end of the expression at position {pos}")
		{
		}
	}
	
	/// <summary>
	/// Built like ExprParsingException: ExtraInfo is never null, and a duplicate extra key throws
	/// ArgumentException.
	/// </summary>
	public abstract class ExprCompilingException : Exception
	{
		public object Sender;
		public Dictionary<string, object> ExtraInfo;
		
		public ExprCompilingException(object Sender, string text, params KeyValuePair<string, object>[] extra) : base($"Compiling exception in [> {Sender} <]: " + text)
		{
			ExtraInfo = new Dictionary<string, object>();
			this.Sender = Sender;
			foreach (var kvp in extra)
				ExtraInfo.Add(kvp.Key, kvp.Value);
		}
		
		protected internal ExprCompilingException()
		{
			ExtraInfo = new Dictionary<string, object>();
		}
	}
	/// <summary>
	/// It has no constructor of its own, so it uses the parameterless base one. Sender is null and
	/// the message is the default one.
	/// </summary>
	public class ValueCannotBeNum : ExprCompilingException
	{
	}
	public class ValueCannotBeStr : ExprCompilingException
	{
	}
	public class UnknownFunctionNameException : ExprCompilingException
	{
		public UnknownFunctionNameException(object Sender, string name) : base(Sender, $"unknown function name {name}")
		{
		}
	}
	public class InvalidFuncParamCountException : ExprCompilingException
	{
		public InvalidFuncParamCountException(object Sender, string name, int expected, int given) : base(Sender, $"function {name} takes {expected} parameter(s), {given} given")
		{
		}
	}
	public class InvalidFuncParamTypesException : ExprCompilingException
	{
		/// <summary>
		/// A null expected type prints as an empty name, while a null given type prints as "null".
		/// </summary>
		public InvalidFuncParamTypesException(object Sender, string name, int i, Type expected, Type given) : base(Sender, $"parameter {i} of function {name} must be {expected?.Name}, not {given?.Name ?? "null"}")
		{
		}
	}
	public class CannotSubStringExprException : ExprCompilingException
	{
		public CannotSubStringExprException(object Sender) : base(Sender, "a string cannot be subtracted, nor anything subtracted from a string")
		{
		}
	}
	public class CannotDivStringExprException : ExprCompilingException
	{
		public CannotDivStringExprException(object Sender, object a, object b) : base(Sender, "a string cannot be divided, nor anything divided by a string")
		{
		}
	}
	public class CannotMltALotStringsException : ExprCompilingException
	{
		public CannotMltALotStringsException(object Sender, IEnumerable<object> strs) : base(Sender, "only one string can be in a product")
		{
		}
	}
	public class CannotPowStringException : ExprCompilingException
	{
		public CannotPowStringException(object Sender) : base(Sender, "a string cannot be in a power")
		{
		}
	}
	public class TooBigStringException : ExprCompilingException
	{
		public TooBigStringException(object Sender, System.Numerics.BigInteger len) : base(Sender, $"a string of {len} characters is too long")
		{
		}
	}
	public class CanNotMltNegStringException : ExprCompilingException
	{
		public CanNotMltNegStringException(object Sender, System.Numerics.BigInteger count) : base(Sender, $"a string cannot be repeated {count} times")
		{
		}
	}
	public class ExpectedNumValueException : ExprCompilingException
	{
		public ExpectedNumValueException(object Sender) : base(Sender, "a number was expected")
		{
		}
	}
	public class CannotConvertToIntException : ExprCompilingException
	{
		/// <summary>
		/// InvariantCulture makes a double print with '.', whatever the thread culture is.
		/// </summary>
		public CannotConvertToIntException(object Sender, object value) : base(Sender, string.Format(CultureInfo.InvariantCulture, "{0} cannot be converted to a whole number", value))
		{
		}
	}
	public class CutOutOfRangeException : ExprCompilingException
	{
		/// <summary>
		/// s must not be null, because its Length is read while the message is built.
		/// </summary>
		public CutOutOfRangeException(object Sender, string s, System.Numerics.BigInteger first, System.Numerics.BigInteger last) : base(Sender, $"cut [{first}..{last}] is out of range for a string of length {s.Length}")
		{
		}
	}
	public class UndefinedKeyNameException : ExprCompilingException
	{
		public UndefinedKeyNameException(object Sender, string name) : base(Sender, $"undefined key name {name}")
		{
		}
	}
	public class ConflictingExprTypesException : ExprCompilingException
	{
		/// <summary>
		/// Sender is always null for this exception.
		/// </summary>
		public ConflictingExprTypesException(Type t1, Type t2) : base(null, "a value is used both as a number and as a string")
		{
		}
	}
	
	public abstract class LoadException : InnerException
	{
		/// <summary>
		/// Load errors carry no Sender, only text and extra pairs.
		/// </summary>
		public LoadException(string text, params KeyValuePair<string, object>[] extra) : base(null, $"LoadException: {text}", extra)
		{
		}
		
		protected internal LoadException()
		{
		}
	}
	public class InvalidExprTException : LoadException
	{
		public InvalidExprTException(byte type_code, byte sub_type_code) : base($"invalid expression type ({type_code}, {sub_type_code})")
		{
		}
	}
	public class InvalidFuncTException : LoadException
	{
		public InvalidFuncTException(byte type_code) : base($"invalid function type {type_code}")
		{
		}
	}
	
	public class UnexpectedNegativePow : InnerException
	{
		public UnexpectedNegativePow(PowExpr e) : base(e, "a power has divisors")
		{
		}
	}
	public class UnexpectedExprTypeException : InnerException
	{
		public UnexpectedExprTypeException(Expr e, Type type) : base(e, $"unexpected expression type {type}")
		{
		}
	}
	public class SaveNotImplementedException : InnerException
	{
		/// <summary>
		/// Sender must not be null, because its type name is read for the message.
		/// </summary>
		public SaveNotImplementedException(object Sender) : base(Sender, $"{Sender.GetType().Name} cannot be saved")
		{
		}
	}
	
	/// <summary>
	/// Start and end are inclusive positions. (4,4) is a one-character stretch.
	/// </summary>
	public sealed class SimpleExprContextArea : ExprContextArea
	{
		public int StartPosition, EndPosition;
		
		public override IList<ExprContextArea> GetSubAreas() => new ExprContextArea[] { this };
		/// <summary>
		/// Recurses through nested areas until only simple ones remain. A simple area lists itself
		/// as its only sub-area, which ends the recursion.
		/// </summary>
		public static IEnumerable<SimpleExprContextArea> GetAllSimpleAreas(ExprContextArea area) =>
			area.GetSubAreas().SelectMany(a1 => a1 is SimpleExprContextArea ? new ExprContextArea[] { a1 }.Cast<SimpleExprContextArea>() : GetAllSimpleAreas(a1));
		
		public static bool TryCombine(ref SimpleExprContextArea a1, SimpleExprContextArea a2)
		{
			// Two areas merge when either end of a1 lies within a2 widened by one on each side, or
			// when a2 lies wholly inside a1. Touching stretches therefore join: (3,5) and (6,9)
			// give (3,9), while (3,5) and (7,9) stay apart.
			var need = a1.StartPosition >= a2.StartPosition - 1 && a1.StartPosition <= a2.EndPosition + 1 ||
				a1.EndPosition >= a2.StartPosition - 1 && a1.EndPosition <= a2.EndPosition + 1 ||
				a2.StartPosition >= a1.StartPosition && a2.EndPosition <= a1.EndPosition;
			// a1 is replaced with a new object, not changed in place. Other references to the old
			// area keep its old range. Non-empty names are joined with "+".
			if (need)
				a1 = new SimpleExprContextArea(PABCSystem.PABCSystem.Min(a1.StartPosition, a2.StartPosition), PABCSystem.PABCSystem.Max(a1.EndPosition, a2.EndPosition), new string[] { a1.debug_name, a2.debug_name }.Where(a => a != "").JoinIntoString("+"));
			return need;
		}
		
		/// <summary>
		/// The range is checked after the fields are set, so the exception's Sender shows the bad
		/// range.
		/// </summary>
		public SimpleExprContextArea(int start, int end, string debug_name = "")
		{
			this.StartPosition = start;
			this.EndPosition = end;
			this.debug_name = debug_name;
			// An area whose end lies before its start is rejected. Start equal to end is allowed,
			// as a one-character stretch.
			if (end < start)
				throw new UnexpectedExprContextDataException(this);
		}
	}
	/// <summary>
	/// A list of separate ranges that could not be merged into one.
	/// </summary>
	public sealed class ComplexExprContextArea : ExprContextArea
	{
		public IList<ExprContextArea> SubAreas;
		public override IList<ExprContextArea> GetSubAreas() => SubAreas;
		
		public static ExprContextArea Combine(string debug_name, params ExprContextArea[] areas)
		{
			// With no input areas the result is a ComplexExprContextArea whose SubAreas list is
			// empty.
			ExprContextArea res;
			// Nested areas are flattened into simple ones first, so merging only ever compares
			// plain start/end ranges.
			var simple_areas = areas.SelectMany(SimpleExprContextArea.GetAllSimpleAreas).ToList();
			// The names of the parts are cleared, because merging would otherwise glue them into
			// the result. Only the debug_name passed in is kept.
			simple_areas.ForEach((SimpleExprContextArea area) => area.debug_name = "");
			// A merge can bring an area into reach of one it did not touch before, so merging
			// repeats until a full pass finds nothing. Each merge removes one element, so the loop
			// ends.
			while (TryMergeOnce(simple_areas)) {}
			// A single surviving range is returned as itself rather than wrapped in a
			// ComplexExprContextArea.
			if (simple_areas.Count == 1)
			{
				// This is one of the caller's own area objects, renamed in place. The clearing
				// above also touched the caller's simple areas.
				res = simple_areas[0];
				res.debug_name = debug_name;
			}
			else
				res = new ComplexExprContextArea {SubAreas = simple_areas.ConvertAll<ExprContextArea>((SimpleExprContextArea area) => area as ExprContextArea), debug_name = debug_name};
			return res;
		}
		/// <summary>
		/// The default name joins the non-empty names of the inputs with "+", taken before the
		/// overload above clears them.
		/// </summary>
		public static ExprContextArea Combine(params ExprContextArea[] areas) => Combine(areas.Select((ExprContextArea area) => area.debug_name).Where((string name) => name != "").JoinIntoString("+"), areas);
		
		/// <summary>
		/// Performs at most one merge and reports whether it did one. Combine calls it until it
		/// returns false.
		/// </summary>
		public static bool TryMergeOnce(List<SimpleExprContextArea> areas)
		{
			// Both loops run from the end of the list, and the method returns after the first
			// merge. Removing index j is then always safe, because j > i and no index that is
			// still in use shifts.
			for (var i = areas.Count - 2; i >= 0; --i)
				for (var j = areas.Count - 1; j > i; --j)
				{
					// TryCombine reassigns merged only on success, so areas[i] changes only when a
					// merge happens.
					var merged = areas[i];
					if (SimpleExprContextArea.TryCombine(ref merged, areas[j]))
					{
						areas[i] = merged;
						areas.RemoveAt(j);
						return true;
					}
				}
			return false;
		}
		
		public ComplexExprContextArea()
		{
		}
	}
	
	public abstract class Expr
	{
		public static System.Globalization.NumberFormatInfo NumberFormat = new System.Globalization.NumberFormatInfo();
		
		
		/// <summary>
		/// Positions are 1-based and inclusive, so the whole text runs from 1 to Length. Every
		/// index into text below subtracts 1 for this reason.
		/// </summary>
		public static Expr FromString(string text) => FromString(text, 1, text.Length);
		public static Expr FromString(string text, int i1, int i2)
		{
			Expr res;
			var help_vars = new ExprParser_implementation______.CoordCollector();
			help_vars.Counter = new ExprParser_implementation______.IndexCounter(i1);
			help_vars.Coords = new List<ExprParser_implementation______.ExprCoord>();
			// An empty range, where the start is past the end, is an error rather than an empty
			// expression.
			if (help_vars.Counter.Value > i2)
				throw new EmptyExprException(text, help_vars.Counter.Value);
			// The first character is handled apart from the rest: a leading '+' or '-' is a sign
			// of the first operand, not a binary operator. A leading quote skips the whole string,
			// so operator characters inside it are not split on.
			switch (text[help_vars.Counter.Value - 1])
			{
				case '+':
					// A leading '+' is dropped, so "+x" parses the same as "x".
					help_vars.curr.Op = ExprParser_implementation______.ArithOp.none;
					++help_vars.Counter.Value;
					help_vars.curr.StartIndex = help_vars.Counter.Value;
					break;
				case '-':
					help_vars.curr.Op = ExprParser_implementation______.ArithOp.minus;
					++help_vars.Counter.Value;
					help_vars.curr.StartIndex = help_vars.Counter.Value;
					break;
				case '"':
					help_vars.curr.Op = ExprParser_implementation______.ArithOp.none;
					help_vars.curr.StartIndex = help_vars.Counter.Value;
					// The scan resumes just after the closing quote that FindStrEnd reports.
					help_vars.Counter.Value = ExprParser_implementation______.ExprParser_implementation______.FindStrEnd(text, help_vars.Counter.Value+1) + 1;
					break;
				default:
					if (char.IsDigit(text[help_vars.Counter.Value - 1]) || char.IsLetter(text[help_vars.Counter.Value - 1]) || text[help_vars.Counter.Value - 1] == '_' || text[help_vars.Counter.Value - 1] == '(' || text[help_vars.Counter.Value - 1] == ')')
					{
						// The counter is not advanced here, so the main loop reads this character
						// again. A '(' is then skipped as a bracketed stretch.
						help_vars.curr.Op = ExprParser_implementation______.ArithOp.none;
						help_vars.curr.StartIndex = help_vars.Counter.Value;
						break;
					}
					throw new InvalidCharException(text, help_vars.Counter.Value);
			}
			// The operator cases do not move Counter themselves. Unless AddCoord steps past the
			// operator, the loop would read the same character again.
			var add = new ExprParser_implementation______.OperatorApplier(help_vars.AddCoord);
			
			while (help_vars.Counter.Value != i2 + 1)
			{
				// A jump past a closing bracket or quote can overshoot i2. The loop stops only on
				// exact equality, so overshooting is reported here instead of reading past the
				// range.
				if (help_vars.Counter.Value > i2 + 1)
					throw new ReadingOutOfRangeException(text, help_vars.Counter.Value);
				switch (text[help_vars.Counter.Value - 1])
				{
					// Bracketed and quoted stretches are skipped as a whole, so operators inside
					// function arguments, strings or cuts do not split this level.
					case '(':
						// The +1 resumes the scan just after the closing bracket that FindNext
						// reports.
						help_vars.Counter.Value = ExprParser_implementation______.ExprParser_implementation______.FindNext(text, help_vars.Counter.Value + 1, ')') + 1;
						break;
					case '"':
						help_vars.Counter.Value = ExprParser_implementation______.ExprParser_implementation______.FindStrEnd(text, help_vars.Counter.Value + 1) + 1;
						break;
					case '[':
						help_vars.Counter.Value = ExprParser_implementation______.ExprParser_implementation______.FindNext(text, help_vars.Counter.Value + 1, ']') + 1;
						break;
					case '+':
						add(ExprParser_implementation______.ArithOp.plus);
						break;
					case '-':
						add(ExprParser_implementation______.ArithOp.minus);
						break;
					case '*':
						add(ExprParser_implementation______.ArithOp.Multiply);
						break;
					case '/':
						add(ExprParser_implementation______.ArithOp.divide);
						break;
					case '^':
						add(ExprParser_implementation______.ArithOp.pow);
						break;
					default:
						++help_vars.Counter.Value;
						break;
				}
			}
			// The last operand always ends at i2 and is only added here, after the scan.
			help_vars.curr.EndIndex = i2;
			help_vars.Coords.Add(help_vars.curr);
			// More than one coordinate means there was at least one binary operator at this level.
			if (help_vars.Coords.Count > 1)
				res = ExprParser_implementation______.ExprParser_implementation______.ParseOrderedOps(text, help_vars.Coords);
			else if (help_vars.Coords[0].Op == ExprParser_implementation______.ArithOp.minus)
				res = new PlusExpr {Negative = {ExprParser_implementation______.ExprParser_implementation______.GetSimpleExpr(text, help_vars.Coords[0])}};
			else
				res = ExprParser_implementation______.ExprParser_implementation______.GetSimpleExpr(text, help_vars.Coords[0]);
			return res;
		}
	}
	public sealed class NLiteralExpr : Expr
	{
		internal double val;
		
		internal NLiteralExpr(double val)
		{
			this.val = val;
		}
		public override string ToString()
		{
			// NumberFormat is a fresh NumberFormatInfo, which uses invariant-style formatting.
			// Numbers print with '.' whatever the current culture is.
			return val.ToString(Expr.NumberFormat);
		}
	}
	public sealed class SLiteralExpr : Expr
	{
		internal string val;
		
		internal SLiteralExpr(string val)
		{
			this.val = val;
		}
		public override string ToString()
		{
			return $"\"{ExprParser_implementation______.ExprParser_implementation______.EscapeStrSyms(val)}\"";
		}
	}
	/// <summary>
	/// Both lists exist from construction, so code may add to them without null checks.
	/// </summary>
	public abstract class ComplexExpr : Expr
	{
		internal List<Expr> Positive;
		internal List<Expr> Negative;
		
		public ComplexExpr()
		{
			Positive = new List<Expr>();
			Negative = new List<Expr>();
		}
	}
	public sealed class PlusExpr : ComplexExpr
	{
		public override string ToString()
		{
			// The minus sign is always printed, even when Negative is empty: a+b prints as
			// "(a+b-)". MltExpr prints a trailing "/" the same way.
			return $"({Positive.JoinIntoString("+")}-{Negative.JoinIntoString("-")})";
		}
	}
	public sealed class MltExpr : ComplexExpr
	{
		public override string ToString()
		{
			// For example, a*b/c prints as "(a*b/c)".
			return $"({Positive.JoinIntoString("*")}/{Negative.JoinIntoString("/")})";
		}
	}
	public sealed class PowExpr : ComplexExpr
	{
		public override string ToString()
		{
			// Positive needs at least one element, or First throws. A single element prints as
			// "(x^)".
			return $"({Positive.First()}^{Positive.Skip(1).JoinIntoString("^")})";
		}
	}
	public sealed class FuncExpr : Expr
	{
		internal string name;
		internal Expr[] par;
		
		internal FuncExpr(string name, string[] par)
		{
			this.name = name;
			// Each argument string is parsed again from its own position 1, so argument areas are
			// relative to the argument text, not the whole formula.
			this.par = par.ConvertAll(a => Expr.FromString(a));
		}
		public override string ToString()
		{
			return $"{name}({par.JoinIntoString(",")})";
		}
	}
	public sealed class VarExpr : Expr
	{
		internal string name;
		
		internal VarExpr(string name)
		{
			this.name = name;
		}
		public override string ToString()
		{
			return name;
		}
	}
}
