/*
 * Base types for nodes of an optimized expression tree, where numeric nodes keep a double result
 * and string nodes a string result. Most tree-wide passes (fixing or unfixing variables,
 * optimizing, replacing a variable, type deduction, wrapper setting) pack their arguments into a
 * helper object and hand one of its methods to TransformAllSubExprs or ExecuteOnEverySubExpr. A
 * leaf's TransformAllSubExprs returns the node itself, so these passes leave leaves unchanged.
 * Load reads a type byte and a sub-type byte, then lets the chosen node's constructor read the
 * rest of the stream. LazyMake orders calculation steps so that sub-expressions run before their
 * parent.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Linq.Expressions;
using ExprParser;
namespace ExprParser
{
  public abstract class OptExprBase:ExprParser.IOptExpr
  {
    /// <summary>
    /// Set once in the static constructor to a culture-independent format, so ObjToStr prints 0.5
    /// as "0.5" whatever the current culture is.
    /// </summary>
    protected internal static NumberFormatInfo NumberFormat;
    /// <summary>
    /// Source of the variable-name arrays that ToString and Optimize(OptExprWrapper) read;
    /// SetWrapper assigns it before it passes the wrapper on to the sub-expressions.
    /// </summary>
    public ExprParser.OptExprWrapper wrapper;
    public abstract ExprParser.OptExprBase Copy();
    public abstract object GetRes();
    public abstract Type GetResType();
    public abstract bool IsSame(ExprParser.IOptExpr oe);
    public static ExprParser.OptNExprBase AsDefinitelyNumExpr(OptExprBase o

, Action ifnot
)
{
return new ExprParser_implementation______.OptFunc_DeflyNum(new OptExprBase[]
{
o
}

, ifnot == null ? null : new ExprParser_implementation______.ActionDelegate(ifnot.Invoke));
}
    public static ExprParser.OptSExprBase AsStrExpr(ExprParser.OptExprBase o)
{
return new ExprParser_implementation______.OptFunc_Str(new OptExprBase[]
{
o
});
}
    /// <summary>
    /// Maps null to "" and returns strings as they are; any other value is unboxed as a double, so
    /// a boxed value of another type makes the cast throw.
    /// </summary>
    public static string ObjToStr(object o)
{
string res = "";
if (o == null)
{
res = "";
}
else
{
if (o is string)
{
res = (o as string);
}
else
{
res = ((double)o).ToString(NumberFormat);
}
}
return res;
}
    /// <summary>
    /// Null gives 0, and a string throws ExpectedNumValueException rather than being parsed; for
    /// example, "3" throws, while a boxed 3.0 returns 3.
    /// </summary>
    public static double ObjToNum(object o)
{
double res = default(double);
if (o != null)
{
if (o is string)
{
throw new ExpectedNumValueException(o);
}
else
{
res = (double)o;
}
}
return res;
}
    /// <summary>
    /// Skips the string check, so a string reaches the double cast and fails there with the cast's
    /// own exception instead of ExpectedNumValueException.
    /// </summary>
    public static double ObjToNumUnsafe(object o)
{
double res = default(double);
if (o != null)
{
res = (double)o;
}
return res;
}
    /// <summary>
    /// The base version has no children, so it returns this without calling f; nodes with
    /// sub-expressions override it.
    /// </summary>
    protected internal virtual ExprParser.IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
{
return this;
}
    /// <summary>
    /// Runs the visitor through the transform traversal by wrapping the callback in CallbackRunner,
    /// so on a leaf the callback never runs.
    /// </summary>
    protected internal virtual void ExecuteOnEverySubExpr(Action<IOptExpr> callback)
{
CallbackRunner runner_ = new CallbackRunner(callback);
TransformAllSubExprs(runner_.Invoke);
}
    public virtual ExprParser.IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
{
VarFixer fixer_ = new VarFixer(sn, ss, so, nn, ns, no);
return TransformAllSubExprs(fixer_.FixVarExprs);
}
    public virtual ExprParser.IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
{
VarUnfixer unfixer_ = new VarUnfixer(nn, ns, no);
return TransformAllSubExprs(unfixer_.UnFixVarExprs);
}
    public virtual ExprParser.IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
{
FinalVarFixer fixer_ = new FinalVarFixer(sn, ss, so, nn, ns, no);
return TransformAllSubExprs(fixer_.FinalFixVarExprs);
}
    public virtual ExprParser.IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
{
ExprOptimizer optimizer_ = new ExprOptimizer(nvn, svn, ovn);
return TransformAllSubExprs(optimizer_.Optimize);
}
    public ExprParser.IOptExpr Optimize(OptExprWrapper wrapper)
{
return Optimize(wrapper.n_vars_names, wrapper.s_vars_names, wrapper.o_vars_names);
}
    /// <summary>
    /// The wrapper is stored on this node first and then applied to each sub-expression through
    /// WrapperApplier.
    /// </summary>
    public void SetWrapper(OptExprWrapper wrapper)
{
WrapperApplier applier_ = new WrapperApplier(wrapper);
this.wrapper = wrapper;
ExecuteOnEverySubExpr(applier_.ApplyWrapper);
}
    public virtual void ClampLists()
{
ExecuteOnEverySubExpr((IOptExpr a) => {
a.ClampLists();
}
);
}
    public virtual ExprParser.IOptExpr ReplaceVar(string vn, OptExprBase oe)
{
VarReplacer replacer_ = new VarReplacer(vn, oe);
return TransformAllSubExprs(replacer_.ReplaceVar);
}
    /// <summary>
    /// The TypeDeducer is built before the checks; a numeric node with CB_N false, or a string node
    /// with CB_S false, throws before any sub-expression is visited.
    /// </summary>
    public virtual void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprParser.ExprContextArea> NumChecks, Dictionary<string, ExprParser.ExprContextArea> StrChecks)
{
TypeDeducer deducer_ = new TypeDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks);
if ((this is OptNExprBase) && !CB_N)
{
throw new ConflictingExprTypesException
(null


, null);
}
else
{
if ((this is OptSExprBase) && !CB_S)
{
throw new ConflictingExprTypesException
(null


, null);
}
else
{
ExecuteOnEverySubExpr(deducer_.DeduseVars);
}
}
}
    /// <summary>
    /// Nodes that can be saved override this; the base throws for any node type that has no Save of
    /// its own.
    /// </summary>
    public virtual void Save(BinaryWriter bw)
{
throw new SaveNotImplementedException
(this)
;
}
    /// <summary>
    /// The stream holds a type byte, then a sub-type byte, then the node's own data; for example,
    /// bytes 6 and 1 build an OptNVarExpr that reads its data with nv.
    /// </summary>
    public static ExprParser.OptExprBase Load(BinaryReader br, double[] nv, string[] sv, object[] ov)
{
OptExprBase res;
byte type_code = br.ReadByte();
byte sub_type_code = br.ReadByte();
switch ((int)type_code)
{
case (int)ScriptParser.BinOpcodes.NonOptimizible:
switch ((int)sub_type_code)
{
case (int)ScriptParser.TypeCodes.NExpr:
// A numeric literal is followed by a double, and a string literal by a string; a null literal
// reads nothing more.
res = new OptNLiteralExpr(br.ReadDouble());
break;
case (int)ScriptParser.TypeCodes.SExpr:
res = new OptSLiteralExpr(br.ReadString());
break;
case (int)ScriptParser.TypeCodes.NullExpr:
res = new OptNullLiteralExpr();
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case 2:
switch ((int)sub_type_code)
{
case 1:
res = new OptNNPlusExpr(br, nv, sv, ov);
break;
case 2:
res = new OptSSPlusExpr(br, nv, sv, ov);
break;
case 4:
res = new OptOPlusExpr(br, nv, sv, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case (int)OptExprsTypes.ExprMlt:
switch ((int)sub_type_code)
{
case 1:
res = new OptNNMltExpr(br, nv, sv, ov);
break;
case (int)OptExprMltOpTypes.SN:
res = new OptSNMltExpr(br, nv, sv, ov);
break;
case 4:
res = new OptOMltExpr(br, nv, sv, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case 4:
switch ((int)sub_type_code)
{
case 1:
res = new OptNPowExpr(br, nv, sv, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case 5:
// Function loading is passed on with the sub-type byte; the "as" cast yields null if the result is
// not an OptExprBase.
res = ExprParser_implementation______.ExprParser_implementation______.LoadFunc(br, sub_type_code, nv, sv, ov) as OptExprBase;
break;
case 6:
switch ((int)sub_type_code)
{
case 1:
res = new OptNVarExpr(br, nv);
break;
case 2:
res = new OptSVarExpr(br, sv);
break;
case 3:
res = new OptOVarExpr(br, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
return res;
}
    /// <summary>
    /// The sub-expressions' calc actions in order, then own_calc. Nothing runs before the sequence is
    /// enumerated.
    /// </summary>
    protected internal IEnumerable<Action> LazyMake(Action own_calc)
{
// Sub-expressions are collected into a list before any of their steps are yielded, and the
// collection runs again on each enumeration.
List<IOptExpr> subs_ = new List<IOptExpr>();
ExecuteOnEverySubExpr(subs_.Add);
foreach (IOptExpr sub_ in subs_)
foreach (Action c_ in sub_.GetCalc())
yield return c_;
yield return own_calc;
}
    public virtual IEnumerable<Action> GetCalc()
{
// A node without its own calculation contributes no steps.
return new Action[0];
}
    /// <summary>
    /// The variable-name arrays come from the wrapper. A node that has none yet (one built while
    /// optimizing, named in an exception) prints its variables by name or index.
    /// </summary>
    public override string ToString()
{
return wrapper == null ? ToString(null, null, null) : ToString(wrapper.n_vars_names, wrapper.s_vars_names, wrapper.o_vars_names);
}
    public virtual string ToString(string[] nvn, string[] svn, string[] ovn)
{
// Fallback for node types without their own formatting: the type name followed by a not-found
// marker.
return string.Format("{0}(.ToString(*vn) not found)", GetType());
}
    public OptExprBase() : base()
{
}
    static OptExprBase()
{
NumberFormat = new NumberFormatInfo();
}
  }
  public abstract class OptNExprBase:ExprParser.OptExprBase,ExprParser.IOptExpr
  {
    /// <summary>
    /// Holds the computed value, which GetRes returns boxed, so ObjToNum can unbox it.
    /// </summary>
    public double res;
    public override object GetRes()
{
return res;
}
    public override Type GetResType()
{
return typeof(double);
}
    public OptNExprBase() : base()
{
}
  }
  public abstract class OptSExprBase:ExprParser.OptExprBase,ExprParser.IOptExpr
  {
    public string res;
    /// <summary>
    /// Turns a null result into "" so that GetRes and ObjToStr see a string; the constructor calls
    /// it, so res starts as "".
    /// </summary>
    public void EnsureStrRes()
{
if (string.IsNullOrEmpty(res))
{
res = "";
}
}
    public override object GetRes()
{
return res;
}
    public override Type GetResType()
{
return typeof(string);
}
    public OptSExprBase() : base()
{
EnsureStrRes();
}
  }

}
