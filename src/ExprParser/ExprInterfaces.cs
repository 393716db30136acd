/*
 * Declares the contract for optimizable expression nodes, sub-interfaces exposing operand
 * sequences, and enums with fixed numeric codes. Each transforming member returns an IOptExpr, so
 * callers keep the returned node.
 */
namespace ExprParser {

using PABCSystem_implementation______;
using ExprParser_implementation______;
using PABCSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using StmParser;

public interface IOptExpr {
   
   object GetRes();
   
   Type GetResType();
   
   /// <summary>
   /// Takes double, string and object value arrays plus three string arrays; UnFixVarExprs and
   /// FinalFixVarExprs use the same string-array parameters.
   /// </summary>
   IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
   
   IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no);
   
   IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
   
   IOptExpr ReplaceVar(string vn, OptExprBase oe);
   
   /// <summary>
   /// Returns nothing, so results reach the caller only through the passed sets and dictionaries or
   /// the node's own state.
   /// </summary>
   void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks);
   
   bool IsSame(IOptExpr oe);
   
   IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn);
   
   void SetWrapper(OptExprWrapper wrapper);
   
   void ClampLists();
   
   IEnumerable<Action> GetCalc();
   
   string ToString(string[] nvn, string[] svn, string[] ovn);
}

/// <summary>
/// Product and sum nodes expose positive and negative operand sequences; power nodes expose only
/// positive ones.
/// </summary>
public interface IOptMltExpr: IOptExpr {
   bool AnyNegative();
   
   IEnumerable<OptExprBase> GetPositive();
   
   IEnumerable<OptExprBase> GetNegative();
}

public interface IOptPowExpr: IOptExpr {
   IEnumerable<OptExprBase> GetPositive();
}

public interface IOptPlusExpr: IOptExpr {
   IEnumerable<OptExprBase> GetPositive();
   
   IEnumerable<OptExprBase> GetNegative();
}

public interface IOptFuncExpr: IOptExpr {
   void CheckParams();
}
}
namespace ExprParser_implementation______ {

/// <summary>
/// Values run 0 through 5, so none is an unset field's default.
/// </summary>
public enum ArithOp {
   
   none = 0,
   
   plus = 1,
   
   minus = 2,
   
   Multiply = 3,
   
   divide = 4,
   
   pow = 5
}
}
namespace ExprParser {

public enum OptExprsTypes {
   
   ExprMlt = 3
}

public enum OptExprMltOpTypes {
   
   SN = 2
}
}
namespace ScriptParser {

public enum BinOpcodes {
   
   NonOptimizible = 1,
   
   OptimizibleExpr = 2
}

public enum TypeCodes {
   
   NExpr = 1,
   
   SExpr = 2,
   
   NullExpr = 3
}

public enum OptOpcodes {
   
   PlusExpr = 1
}
}
