/*
 * Stores the array, global and local variable-name sets for numbers, strings and objects, together
 * with the numeric and string check maps. It re-runs DeduseVarsTypes with them on each expression
 * it is given. The same set and dictionary instances go to every call, so any change one
 * expression makes to them is seen by the expressions handled after it.
 */
using System.Collections.Generic;

namespace ExprParser {
    public class SubExprTypeDeducer
    {
public HashSet<string> anvn ;
public HashSet<string> ArrayStrVars ;
public HashSet<string> ArrayObjVars ;
public HashSet<string> GlobalNumVars ;
public HashSet<string> GlobalStrVars ;
public HashSet<string> GlobalObjVars ;
public HashSet<string> LocalNumVars ;
public HashSet<string> LocalStrVars ;
public HashSet<string> lovn ;
public Dictionary<string,ExprContextArea> NumChecks ;
public Dictionary<string,ExprContextArea> StrChecks ;

public SubExprTypeDeducer(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn, Dictionary<string,ExprContextArea> _NumChecks, Dictionary<string,ExprContextArea> _StrChecks) {
this.anvn=_anvn;
this.ArrayStrVars=_asvn;
this.ArrayObjVars=_aovn;
this.GlobalNumVars=_gnvn;
this.GlobalStrVars=_gsvn;
this.GlobalObjVars=_govn;
this.LocalNumVars=_lnvn;
this.LocalStrVars=_lsvn;
this.lovn=_lovn;
this.NumChecks=_NumChecks;
this.StrChecks=_StrChecks;
}

public void DeduceEachSubExpr(IOptExpr expr) {
// CB_N true and CB_S false ask that the expression be deduced as a numeric operand, which
// OptNNMltExpr requires, since it throws when CB_N is false.
expr.DeduseVarsTypes(this.anvn, this.ArrayStrVars, this.ArrayObjVars, this.GlobalNumVars, this.GlobalStrVars, this.GlobalObjVars, this.LocalNumVars, this.LocalStrVars, this.lovn, true, false, this.NumChecks, this.StrChecks);
}
protected internal SubExprTypeDeducer() {
}


    }
    }
