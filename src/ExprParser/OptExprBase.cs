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
    /// Set once in the static constructor to a fresh NumberFormatInfo, so number-to-text conversion
    /// never depends on the thread's current culture.
    /// </summary>
    protected internal static NumberFormatInfo NumberFormat;
    public ExprParser.OptExprWrapper wrapper;
    public abstract ExprParser.OptExprBase Copy();
    public abstract object GetRes();
    public abstract Type GetResType();
    public abstract bool IsSame(ExprParser.IOptExpr oe);
    public void InitFields()
    {
    }
    /// <summary>
    /// Wraps the node in a function that forces a numeric result. A null ifnot is passed on as
    /// null, not as an empty delegate.
    /// </summary>
    public static ExprParser.OptNExprBase AsDefinitelyNumExpr(OptExprBase o

, Action ifnot
)
{
ExprParser.OptNExprBase val_ = new ExprParser_implementation______.OptFunc_DeflyNum(new OptExprBase[]
{
o
}

, ifnot == null ? null : new ExprParser_implementation______.ActionDelegate(ifnot.Invoke));
return val_;
}
    public static ExprParser.OptSExprBase AsStrExpr(ExprParser.OptExprBase o)
{
ExprParser.OptSExprBase val_ = new ExprParser_implementation______.OptFunc_Str(new OptExprBase[]
{
o
});
return val_;
}
    public static string ObjToStr(object o)
{
string val_ = "";
if (o == null)
{
val_ = "";
}
else
{
if (o is string)
{
val_ = (o as string);
}
else
{
// Every non-string, non-null value is unboxed as double. Any other boxed type, such as int, throws
// InvalidCastException here.
val_ = ((double)o).ToString(NumberFormat);
}
}
return val_;
}
    /// <summary>
    /// A string throws ExpectedNumValueException and null gives 0. ObjToNumUnsafe skips the string
    /// check, so a string there fails with InvalidCastException instead.
    /// </summary>
    public static double ObjToNum(object o)
{
double val_ = default(double);
if (o != null)
{
if (o is string)
{
throw new ExpectedNumValueException(o);
}
else
{
val_ = (double)o;
}
}
return val_;
}
    public static double ObjToNumUnsafe(object o)
{
double val_ = default(double);
if (o != null)
{
val_ = (double)o;
}
return val_;
}
    /// <summary>
    /// Leaf nodes return themselves unchanged. Nodes with children override this, and every fixing,
    /// unfixing, optimising and replacing pass goes through it.
    /// </summary>
    protected internal virtual ExprParser.IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
{
IOptExpr val_ = this;
return val_;
}
    /// <summary>
    /// The result of the transform is discarded. The callback runs only for its side effects on
    /// each sub-expression.
    /// </summary>
    protected internal virtual void ExecuteOnEverySubExpr(Action<IOptExpr> p)
{
CallbackRunner runner_ = new CallbackRunner(p);
TransformAllSubExprs(runner_.Invoke);
}
    public virtual ExprParser.IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
{
IOptExpr val_;
VarFixer fixer_ = new VarFixer(sn, ss, so, nn, ns, no);
val_ = TransformAllSubExprs(fixer_.FixVarExprs);
return val_;
}
    public virtual ExprParser.IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
{
IOptExpr val_;
VarUnfixer unfixer_ = new VarUnfixer(nn, ns, no);
val_ = TransformAllSubExprs(unfixer_.UnFixVarExprs);
return val_;
}
    public virtual ExprParser.IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
{
IOptExpr val_;
FinalVarFixer fixer_ = new FinalVarFixer(sn, ss, so, nn, ns, no);
val_ = TransformAllSubExprs(fixer_.FinalFixVarExprs);
return val_;
}
    public virtual ExprParser.IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
{
IOptExpr val_;
ExprOptimizer optimizer_ = new ExprOptimizer(nvn, svn, ovn);
val_ = TransformAllSubExprs(optimizer_.Optimize);
return val_;
}
    public ExprParser.IOptExpr Optimize(OptExprWrapper wrapper)
{
IOptExpr val_ = Optimize(wrapper.n_vars_names, wrapper.s_vars_names, wrapper.o_vars_names);
return val_;
}
    /// <summary>
    /// The wrapper is stored on this node before it is pushed to the sub-expressions, so ToString
    /// works on this node whatever the callback does.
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
IOptExpr val_ = a;
val_.ClampLists();
return;
}
);
}
    public virtual ExprParser.IOptExpr ReplaceVar(string vn, OptExprBase oe)
{
IOptExpr val_;
VarReplacer replacer_ = new VarReplacer(vn, oe);
val_ = TransformAllSubExprs(replacer_.ReplaceVar);
return val_;
}
    /// <summary>
    /// The node's own kind is checked first. A numeric node where numbers are not allowed, or a
    /// text node where text is not allowed, throws before any variable is visited.
    /// </summary>
    public virtual void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprParser.ExprContextArea> NumChecks, Dictionary<string, ExprParser.ExprContextArea> StrChecks)
{
TypeDeducer deducer_ = new TypeDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, NumChecks, StrChecks);
if ((this as object is OptNExprBase) && !CB_N)
{
throw new ConflictingExprTypesException
(null


, null);
}
else
{
if ((this as object is OptSExprBase) && !CB_S)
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
    public virtual void Save(BinaryWriter bw)
{
throw new SaveNotImplementedException
(this)
;
}
    /// <summary>
    /// Reads one node from the stream: a type byte, then a sub-type byte, then whatever that node's
    /// constructor reads. Any unknown pair throws InvalidExprTException, so the byte layout must
    /// match what Save implementations write.
    /// </summary>
    public static ExprParser.OptExprBase Load(BinaryReader br, double[] nv, string[] sv, object[] ov)
{
OptExprBase val_;
byte type_code = br.ReadByte();
byte sub_type_code = br.ReadByte();
switch ((int)type_code)
{
case 1:
switch ((int)sub_type_code)
{
case 1:
val_ = new OptNLiteralExpr(br.ReadDouble());
break;
case 2:
val_ = new OptSLiteralExpr(br.ReadString());
break;
case 3:
val_ = new OptNullLiteralExpr();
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
val_ = new OptNNPlusExpr(br, nv, sv, ov);
break;
case 2:
val_ = new OptSSPlusExpr(br, nv, sv, ov);
break;
case 4:
val_ = new OptOPlusExpr(br, nv, sv, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case 3:
switch ((int)sub_type_code)
{
case 1:
val_ = new OptNNMltExpr(br, nv, sv, ov);
break;
case 2:
val_ = new OptSNMltExpr(br, nv, sv, ov);
break;
case 4:
val_ = new OptOMltExpr(br, nv, sv, ov);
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
val_ = new OptNPowExpr(br, nv, sv, ov);
break;
default:
throw new InvalidExprTException
(type_code, sub_type_code)
;
}
break;
case 5:
// Type code 5 hands the sub-type to LoadFunc, and its result is cast with "as". A non-null result
// that is not an OptExprBase becomes null with no exception.
val_ = ExprParser_implementation______.ExprParser_implementation______.LoadFunc(br, sub_type_code, nv, sv, ov) as OptExprBase;
break;
case 6:
switch ((int)sub_type_code)
{
case 1:
val_ = new OptNVarExpr(br, nv);
break;
case 2:
val_ = new OptSVarExpr(br, sv);
break;
case 3:
val_ = new OptOVarExpr(br, ov);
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
return val_;
}
    /// <summary>
    /// The sub-expressions' calc actions in order, then a. Nothing runs before the sequence is
    /// enumerated.
    /// </summary>
    protected internal IEnumerable<Action> LazyMake(Action a)
{
List<IOptExpr> subs_ = new List<IOptExpr>();
ExecuteOnEverySubExpr(subs_.Add);
foreach (IOptExpr sub_ in subs_)
foreach (Action c_ in sub_.GetCalc())
yield return c_;
yield return a;
}
    public virtual IEnumerable<Action> GetCalc()
{
IEnumerable<Action> val_ = new Action[0];
return val_;
}
    /// <summary>
    /// The variable-name arrays come from the wrapper. A node that has none yet (one built while
    /// optimizing, named in an exception) prints its variables by name or index.
    /// </summary>
    public override string ToString()
{
string val_ = "";
val_ = wrapper == null ? ToString(null, null, null) : ToString(wrapper.n_vars_names, wrapper.s_vars_names, wrapper.o_vars_names);
return val_;
}
    public virtual string ToString(string[] nvn, string[] svn, string[] ovn)
{
OptExprBase val_ = this;
string val__ = "";
val__ = string.Format("{0}(.ToString(*vn) not found)", val_.GetType());
return val__;
}
    public OptExprBase() : base()
{
InitFields();
}
    static OptExprBase()
{
NumberFormat = new NumberFormatInfo();
}
  }
  public abstract class OptNExprBase:ExprParser.OptExprBase,ExprParser.IOptExpr
  {
    public double res;
    public void InitNumRes()
{
}
    public override object GetRes()
{
object val_ = res;
return val_;
}
    public override Type GetResType()
{
Type val_ = typeof(double);
return val_;
}
    public OptNExprBase() : base()
{
InitNumRes();
}
    static OptNExprBase()
{
}
  }
  public abstract class OptSExprBase:ExprParser.OptExprBase,ExprParser.IOptExpr
  {
    public string res;
    /// <summary>
    /// Normalises a null result to the empty string, so GetRes on a text node returns "" rather
    /// than null right after construction.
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
object val_ = res;
return val_;
}
    public override Type GetResType()
{
Type val_ = typeof(string);
return val_;
}
    public OptSExprBase() : base()
{
EnsureStrRes();
}
    static OptSExprBase()
{
}
  }

}
